/*
 * Business logic for audit records: creating them, moving them through workflow transitions on
 * update, reading one or a page of them, soft-deleting them, and exporting either a filtered list
 * (report template or CSV) or a single audit (PDF). Create and update follow one pipeline: resolve
 * and check the period, load the organisation, site and category, prepare allocation rules, run
 * the workflow, open the instance's one connection, write the audit and its checks row, validate
 * allocation clashes, sync module associations, commit, and only then queue notifications. All of
 * these steps share the single `_conn`, and every repository built on it uses it too. Other reads
 * go through fresh connections made from `_connectionString`, so they run outside any transaction.
 * `ValidateAllocationOnSaveAsync` depends on the `AllocationPrep` that `PrepareAllocationAsync`
 * produced earlier in the same save. The audit must already be written, so that its id can be
 * excluded from the clash search.
 */
using IncidentReporter.API.Models;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.AuditV2;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Built per request around the caller's `RequestParams`. The constructor opens nothing;
    /// create, update and delete open `_conn` only just before their transaction and close it in
    /// `finally`.
    /// </summary>
    public class AuditV2Bll : BaseBLL
    {
        /// <summary>
        /// Supplies `CurentUserId`, used as the acting user for workflow calls, as
        /// `CreatedBy`/`ModifiedBy` on every write, and for the site and category access filters on
        /// list and export.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Used wherever a separate connection is wanted: user detail and role lookups during a
        /// save, category configuration, time zones, allocation locking and evaluation, association
        /// reads, and the export helpers.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// The one connection shared by this instance's repositories and transactions. Because it
        /// is shared, the create, update and delete methods close it in their `finally` blocks so
        /// that a later call on the same instance can open it again.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Bound to `_conn`, so both its plain reads and the calls that take a transaction run on
        /// the same physical connection.
        /// </summary>
        private readonly AuditV2Repo _auditV2Repo;

        public AuditV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            // Only constructs the connection object. No network call happens until `Open` is
            // called.
            _conn = new MySqlConnection(connectionString);
            _auditV2Repo = new AuditV2Repo(_conn);
        }

        /// <summary>
        /// Site access pairs the sites this user can reach with the sites requested for filtering.
        /// </summary>
        private DAL.Helpers.AuditV2SiteAccess GetSiteAccess(int orgId, int moduleId, List<int> requestedSiteIds)
        {
            // The access check is always for the current user; there is no parameter to check
            // access for someone else.
            var userId = _currentUserDetails.CurentUserId;
            // Sites the user may reach in this organisation. The list query filters on these
            // together with `requestedSiteIds`.
            var accessibleSites = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, userId);
            // The "Users" module id is looked up by name on every call and passed into the access
            // object alongside the audit module id.
            var usersMimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Users");
            // Bundles user, module ids, accessible sites and requested sites into one object that
            // `GetAllAuditsV2Async` receives for both the list and the export.
            return new DAL.Helpers.AuditV2SiteAccess(userId, moduleId, usersMimetoModuleId, accessibleSites, requestedSiteIds);
        }

        /// <summary>
        /// Returns `Success` with `Data = { AuditId }` only after the commit. Validation failures
        /// return `Fail` with a message, allocation clashes return the 409 response from
        /// `AllocationConflictResponse`, and exceptions return `Error`.
        /// </summary>
        public async Task<BaseResponse> CreateAuditAsync(int orgId, CreateAuditV2RequestDto request)
        {
            // The response starts as `Fail`, so each early return below only needs to set a
            // message.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until the connection is opened. The `?.` in the catch therefore skips
            // rollback for failures that happen during the read-only validation phase.
            MySqlTransaction transaction = null;
            // The referrer of the current HTTP request, or null when there is no request context.
            // It is handed to the QR code path update so the stored link can point back to the
            // calling host.
            var hostUrlWithoutProtocol = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                // A null body is rejected before any database read.
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The period is resolved from the checks first, then from the request dates, and
                // validated before anything is written.
                var period = ResolveAuditPeriod(orgId, request.Checks, request.StartDate, request.EndDate);
                var dateRangeValidationResponse = ValidateDateRange(period.StartUtc, period.EndUtc);
                if (!string.IsNullOrWhiteSpace(dateRangeValidationResponse))
                {
                    response.Message = dateRangeValidationResponse;
                    return response;
                }

                // Loads the organisation, active site and category configuration in that order.
                // The first one missing sets the message returned here, and the later ones are not
                // read.
                var context = await GetAuditV2ValidationContextAsync(orgId, request.SiteId, request.CategoryId).ConfigureAwait(false);
                if (!context.IsSuccess)
                {
                    response.Message = context.Message;
                    return response;
                }

                // The workflow is initialised by trigger name, so a blank trigger is rejected
                // before calling the workflow handler.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // On create, allocation rules come from the category configuration. Update reads
                // them from the stored checks instead.
                var allocation = await PrepareAllocationAsync(orgId, context.Category.Configuration, request.Checks).ConfigureAwait(false);
                // `Error` comes either from `ApplyFrozen`, when incoming checks break frozen
                // allocation values, or from the date checks in `ValidateAllocationDates`.
                if (allocation.Error != null)
                {
                    response.Message = allocation.Error;
                    return response;
                }

                // Workflow dimensions are derived from the category id alone, so audits in
                // different categories can follow different workflows in the same module.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                var actorUserId = _currentUserDetails.CurentUserId;
                // Role ids with no value are dropped before being passed as the acting user's
                // roles to the workflow.
                var actorRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(actorUserId, orgId)
                                    .Where(x => x.MimetoRoleId.HasValue)
                                    .Select(x => x.MimetoRoleId.Value)
                                    .ToList();

                // Resolves the initial state for the start trigger. On success it carries the
                // state name, the state type id, the recorded action used in the action log, and
                // any notifications to send after commit.
                var initializeResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(orgId, context.ModuleId, new InitializeWorkflowStateRequestDto
                {
                    Dimensions = dimensions,
                    StartTriggerName = request.StartTrigger,
                    User = new UserContextDto
                    {
                        UserId = actorUserId,
                        Roles = actorRoles
                    }
                }).ConfigureAwait(false);

                // The handler's own error text is returned unchanged, and the status stays `Fail`.
                if (!initializeResult.IsSuccess)
                {
                    response.Message = initializeResult.ErrorMessage;
                    return response;
                }

                // A successful initialisation without a state type is still rejected, because the
                // record requires a state type id.
                if (!initializeResult.StateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                // Copied out so the transition history entry and the action entry below use the
                // same initial state as the audit row.
                var initialStateName = initializeResult.StateName;
                var initialStateTypeId = initializeResult.StateTypeId;

                // One timestamp is shared by the audit row, the checks row, the transition history
                // and the audit log, so all of them record an identical creation time.
                var createdOn = DateTime.UtcNow;
                var createdBy = _currentUserDetails.CurentUserId;
                // Runs before the transaction opens and reads existing UIDs to choose the next
                // serial. A missing or malformed UID format throws here and ends in the catch as
                // an unexpected error.
                var uid = await GenerateAuditUidAsync(orgId, context.Organisation, context.Site, context.Category).ConfigureAwait(false);
                // Converts the allocation context into the three stored rule columns set on the
                // audit row below.
                var storedRules = AllocationHelper.ToStoredRules(allocation.Context);

                // For each of start and end, a date from the allocation fields wins over the
                // resolved period. For example, allocation dates A–B together with a request
                // period C–D are stored as A–B, and if only the allocation start is set, the
                // result is A–D.
                var auditRecord = new AuditV2Dbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    StartDate = allocation.Dates.StartUtc ?? period.StartUtc,
                    EndDate = allocation.Dates.EndUtc ?? period.EndUtc,
                    AllocationOneAuditPerDay = storedRules.OneAuditPerDay,
                    AllocationBookedStateIds = storedRules.BookedStateIds,
                    AllocationAvailabilityChecks = storedRules.AvailabilityChecks,
                    AuditState = initializeResult.StateName,
                    AuditStateTypeId = initializeResult.StateTypeId.Value,
                    CreatedOn = createdOn,
                    ModifiedOn = createdOn,
                    CreatedBy = createdBy,
                    ModifiedBy = createdBy,
                    Status = RecordStatus.Active
                };

                // The connection is opened only after all read-only validation, so early returns
                // above leave it closed.
                _conn.Open();
                // Every write from here to the commit uses this transaction, except the audit log
                // insert further down.
                transaction = _conn.BeginTransaction();

                // The insert result is used as the new audit id below, so any value of zero or
                // less is treated as a failure.
                var insertAuditV2Record = await _auditV2Repo.InsertAuditV2Async(auditRecord, transaction).ConfigureAwait(false);
                if (insertAuditV2Record <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Audit v2 creation failed";
                    return response;
                }

                // These user lookups use separate connections from the connection string, outside
                // the transaction.
                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(createdBy, orgId);
                var transitionUserRoleIds = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(createdBy, orgId)
                                   .Where(r => r.MimetoRoleId.HasValue)
                                   .Select(r => r.MimetoRoleId.Value)
                                   .ToList();
                var transitionUserMimetoRoleId = transitionUserRoleIds.Count > 0 ? (int?)transitionUserRoleIds.First() : null;

                var locationDtoToken = GeoHelper.ExtractLocationFromChecks(request.Checks);
                // The first history entry uses the fixed trigger "Create" and has no workflow
                // state id; it records only the initial state name and type.
                var transitionHistoryEntry = new AuditLogTransitionHistoryDbo
                {
                    StateName = initialStateName,
                    WorkflowStateId = null,
                    StateTypeId = initialStateTypeId,
                    Trigger = "Create",
                    UserId = createdBy,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = transitionUserMimetoRoleId,
                    TransitionedAt = createdOn,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    Location = locationDtoToken
                };

                // Without checks no checks row is written, so the QR path update, action history
                // and transition history are all skipped.
                if (request.Checks != null)
                {
                    // The organisation's sub-domain is fetched only when checks exist, because it
                    // is needed only for the QR path.
                    var subDomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                    var utils = new Utils();
                    // The QR code path is updated on request.Checks before it is serialized below,
                    // so the stored checks carry the link to the new record.
                    utils.UpdateQrCodePath(request.Checks, "Audit V2", insertAuditV2Record, $"/#/audit-v2/edit/{insertAuditV2Record}?dlType=viewRecord&orgId={orgId}", subDomain, hostUrlWithoutProtocol);

                    // Passing null as the existing action log starts a new one containing this
                    // single creation entry. The recorded action fields are all null when the
                    // workflow returned no recorded action.
                    var actionChecksJson = ActionChecksHelper.AppendAction(null, request.Checks, request.ActorContext, new ActionCheckEntryDto
                    {
                        UserId = createdBy,
                        UserName = transitionUserAuditLog?.DisplayName,
                        StateName = initialStateName,
                        DynamicActor = initializeResult.RecordedAction?.DynamicActorKey,
                        TimestampUtc = createdOn,
                        ActionType = initializeResult.RecordedAction?.ActionType,
                        TransitionId = initializeResult.RecordedAction?.TransitionId,
                        Trigger = initializeResult.RecordedAction?.Trigger,
                        MatchedRuleId = initializeResult.RecordedAction?.MatchedRuleId,
                        StageOrder = initializeResult.RecordedAction?.StageOrder,
                        IsFinalizingAction = initializeResult.RecordedAction?.IsFinalizingAction,
                        GroupKey = initializeResult.RecordedAction?.GroupKey,
                        Comments = initializeResult.RecordedAction?.Comments,
                        ActedOn = initializeResult.RecordedAction?.ActedOn
                    });

                    // Builds a reduced copy of the checks used for list pages. It is stored beside
                    // the full checks so list queries need not parse the full JSON.
                    var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                    // The transition history is stored as a JSON array containing just the
                    // creation entry; update adds its entries to the audit log rather than to this
                    // column.
                    var auditV2ChecksDbo = new AuditV2ChecksDbo
                    {
                        AuditId = insertAuditV2Record,
                        OrganisationId = orgId,
                        Checks = JsonConvert.SerializeObject(request.Checks),
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = createdOn,
                        ModifiedOn = createdOn,
                        CreatedBy = createdBy,
                        ModifiedBy = createdBy,
                        Status = RecordStatus.Active,
                        TransitionHistory = JsonConvert.SerializeObject(new List<AuditLogTransitionHistoryDbo> { transitionHistoryEntry })
                    };

                    // The number returned by the checks insert is not inspected; only the audit
                    // insert above is treated as pass or fail.
                    await _auditV2Repo.InsertAuditV2ChecksAsync(auditV2ChecksDbo, transaction).ConfigureAwait(false);
                }

                // `OldValue` is null on create, which distinguishes a creation entry in the audit
                // log from later updates.
                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = context.ModuleId,
                    EntityId = insertAuditV2Record,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogAuditV2Dbo
                    {
                        State = initialStateName,
                        Checks = request.Checks
                    },
                    CreatedBy = createdBy,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = createdOn,
                    TransitionHistoryData = transitionHistoryEntry
                };

                // This audit log call receives no transaction, so it may persist even if the save
                // is rolled back later.
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);

                // Allocation is validated after the audit row exists, which lets the evaluator
                // exclude this audit's id, and inside the transaction that holds the user locks.
                var allocationResponse = await ValidateAllocationOnSaveAsync(transaction, orgId, request.SiteId, insertAuditV2Record, allocation, request.Checks, new AllocationChange { NewStateTypeId = auditRecord.AuditStateTypeId }).ConfigureAwait(false);
                if (allocationResponse != null)
                {
                    transaction.Rollback();
                    return allocationResponse;
                }

                // Looked up by name on each save and handed to the association sync, together with
                // the category configuration that defines which checks link to other modules.
                var usersModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Users");
                // The `false` argument here is the one difference from the call in update, which
                // passes `true`. A false result rolls back everything, including the audit row.
                var associationsSynced = await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId,
                    context.ModuleId, insertAuditV2Record, request.CategoryId, request.Checks, createdBy, false, context.Category.Configuration, usersModuleId).ConfigureAwait(false);
                if (!associationsSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Notifications are queued only after commit, so a rolled-back save never sends
                // one.
                transaction.Commit();
                // Cleared after commit so that an exception while building or queueing
                // notifications does not call `Rollback` on a transaction that is already
                // committed.
                transaction = null;

                // Success is set before the notification step, so the response data already holds
                // the new id if that step fails.
                response.Status = ResponseStatus.Success;
                response.Message = "Audit v2 created successfully.";
                response.Data = new { AuditId = insertAuditV2Record };

                if (initializeResult.Notifications != null && initializeResult.Notifications.Any())
                {
                    // Read from the organisation's `AdditionalSettings` JSON. Invalid JSON throws
                    // here, after the commit.
                    var emailFooter = GetValueFromAdditionalSettings(context.Organisation?.AdditionalSettings, "emailFooter");

                    // The same parameter set is shared by every notification of this save and
                    // supplies the template placeholders, including the view link built by
                    // `GenerateAuditLink`.
                    var contextParams = new Dictionary<string, string>
                    {
                        { "auditId", insertAuditV2Record.ToString() },
                        { "auditName", context.Category.Name },
                        { "orgId", orgId.ToString() },
                        { "viewLink", GenerateAuditLink(orgId, insertAuditV2Record) },
                        { "emailFooter", emailFooter }
                    };

                    // Built separately so that nothing is queued when every notification is
                    // filtered out by the dynamic actor test below.
                    var dynamicNotifications = new List<DAL.Models.DTOs.NotificationOrchestrator.NotificationOrchestratorRequestDto>();
                    foreach (var n in initializeResult.Notifications)
                    {
                        // On create, only notifications aimed at a dynamic actor present in the
                        // request's actor context are sent; all others are dropped.
                        if (!string.IsNullOrEmpty(n.DynamicActorKey) && request.ActorContext != null && request.ActorContext.ContainsKey(n.DynamicActorKey))
                        {
                            // Each queued request names the dynamic actor key rather than a user
                            // or role id, and carries the request's actor context so the
                            // orchestrator can resolve the recipient.
                            dynamicNotifications.Add(new DAL.Models.DTOs.NotificationOrchestrator.NotificationOrchestratorRequestDto
                            {
                                TemplateId = n.TemplateId,
                                TargetType = n.TargetType,
                                RecipientScopePolicy = n.RecipientScopePolicy,
                                NotificationContext = new Services.NotificationContextBuilder().Build(orgId, context.ModuleId, "audit_v2", insertAuditV2Record, contextParams),
                                EntityType = "audit_v2",
                                NotifyDynamicActor = n.DynamicActorKey,
                                EntityContext = new DAL.Models.DTOs.NotificationOrchestrator.EntityContextDto
                                {
                                    Parameters = contextParams
                                },
                                ActorContext = request.ActorContext
                            });
                        }
                    }

                    if (dynamicNotifications.Any())
                    {
                        LogInfo("Pushing AuditV2 create notification events to NSQ");
                        // The topic comes from app settings. It is read only when there is at
                        // least one notification to queue.
                        var orchestratorTopicName = System.Configuration.ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                        // Queueing runs after commit but inside the try block; if it throws, the
                        // catch sets an error response even though the audit is saved.
                        NsqHelper.AddToNSQ(dynamicNotifications, orchestratorTopicName, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rolls back only if the transaction was begun and not yet committed, since
                // `transaction` is nulled right after a successful commit.
                transaction?.Rollback();
                // The exception text is logged but not returned; the caller sees only the generic
                // message.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            finally
            {
                // One connection belongs to this instance and is reused by every method; it is
                // closed here whatever the result.
                if (_conn.State == ConnectionState.Open)
                {
                    // Closing here also covers the validation-only paths, where the connection was
                    // never opened, because the state check makes it a no-op.
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Same pipeline as create, except the state comes from a workflow transition on the
        /// existing audit, allocation rules come from its stored checks, and a checks row is
        /// updated or created. It returns `NextUiScreen` from the transition.
        /// </summary>
        public async Task<BaseResponse> UpdateAuditAsync(int orgId, int auditId, UpdateAuditV2RequestDto request)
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

                // Request dates are resolved and validated exactly as on create, before the audit
                // is even loaded.
                var period = ResolveAuditPeriod(orgId, request.Checks, request.StartDate, request.EndDate);
                var dateRangeValidationResponse = ValidateDateRange(period.StartUtc, period.EndUtc);
                if (!string.IsNullOrWhiteSpace(dateRangeValidationResponse))
                {
                    response.Message = dateRangeValidationResponse;
                    return response;
                }

                var context = await GetAuditV2ValidationContextAsync(orgId, request.SiteId, request.CategoryId).ConfigureAwait(false);
                if (!context.IsSuccess)
                {
                    response.Message = context.Message;
                    return response;
                }

                // Loads the stored audit row scoped to the organisation, so an id from another
                // organisation reads as not found.
                var audit = await _auditV2Repo.GetAuditV2RecordByIdAsync(orgId, auditId).ConfigureAwait(false);
                if (audit == null)
                {
                    response.Message = "Audit v2 not found by given ID";
                    return response;
                }

                var moduleId = context.ModuleId;
                // Captured before any change so the audit log can record both the old and the new
                // state.
                var oldState = audit.AuditState;
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

                // May return null when the audit was saved without checks. Every later use reads
                // it through `?.`.
                var oldChecks = await _auditV2Repo.GetAuditChecksAsync(auditId);

                // Rules are read from the audit's previously stored checks, so a later change to
                // the category configuration does not affect existing audits.
                var allocation = await PrepareAllocationAsync(orgId, oldChecks?.Checks, request.Checks).ConfigureAwait(false);
                if (allocation.Error != null)
                {
                    response.Message = allocation.Error;
                    return response;
                }

                // Previous actions are given to the workflow so it can take earlier approvals or
                // stage actions into account when matching this trigger.
                var actionsTaken = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
                var actorUserId = _currentUserDetails.CurentUserId;
                // The acting user's role ids, minus null entries, are passed to the transition to
                // decide which triggers the user may fire.
                var actorRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(actorUserId, orgId)
                                    .Where(x => x.MimetoRoleId.HasValue)
                                    .Select(x => x.MimetoRoleId.Value)
                                    .ToList();

                // The handler writes failure details into the shared response object, so on
                // failure it is returned as is.
                var transitionResult = await new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                    orgId,
                    moduleId,
                    audit.Id,
                    audit.AuditState,
                    _currentUserDetails.CurentUserId,
                    actorRoles,
                    audit.CreatedBy,
                    request.Trigger,
                    request.Comments,
                    response,
                    actionsTaken,
                    dimensions,
                    request.ActorContext).ConfigureAwait(false);

                // The handler has already written its status and message into `response`, which is
                // why nothing is set here.
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // Shared by the audit row, the checks row, the history entry and the audit log for
                // this update.
                var updatedOn = DateTime.UtcNow;
                var updatedBy = _currentUserDetails.CurentUserId;

                // The old values are captured before the audit is overwritten, because allocation
                // validation compares old and new.
                var allocationChange = new AllocationChange
                {
                    OldChecksJson = oldChecks?.Checks,
                    OldStart = audit.StartDate,
                    OldEnd = audit.EndDate,
                    OldStateTypeId = audit.AuditStateTypeId
                };

                // Site and category are replaced outright from the request. The workflow
                // dimensions above already used the new category id.
                audit.SiteId = request.SiteId;
                audit.CategoryId = request.CategoryId;
                // Same precedence as on create: a date from the allocation fields wins over the
                // resolved period, one side at a time.
                audit.StartDate = allocation.Dates.StartUtc ?? period.StartUtc;
                audit.EndDate = allocation.Dates.EndUtc ?? period.EndUtc;
                audit.ModifiedOn = updatedOn;
                audit.ModifiedBy = updatedBy;

                // The state changes only when the transition says so; otherwise the audit keeps
                // its current state and type.
                if (transitionResult.IsEntityStateChanged)
                {
                    // A transition that changes state must supply a state type; otherwise the
                    // update stops before any write, with `Error` status.
                    if (!transitionResult.NewStateTypeId.HasValue)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                        return response;
                    }
                    audit.AuditState = transitionResult.NewState;
                    audit.AuditStateTypeId = transitionResult.NewStateTypeId.Value;
                }

                // All reads and the workflow transition happen before this point, so the
                // connection is opened only for the writes.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A result of zero or less means no row was updated, and the update stops with
                // nothing written.
                var updateAuditV2Record = await _auditV2Repo.UpdateAuditV2Async(audit, transaction).ConfigureAwait(false);
                if (updateAuditV2Record <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Audit v2 update failed";
                    return response;
                }

                // Starts empty, so the history entry always has an array when no comment section
                // exists. A comment section without a `SectionFiles` array sets it to null,
                // because the `as` cast yields null.
                JArray attachedFiles = new JArray();
                // When several sections are comment sections, the files of the last one are kept.
                if (request.Checks?["Sections"] is JArray sections)
                {
                    // Each section element is cast to `JObject`. A non-object element throws an
                    // invalid cast, which the catch reports as an unexpected error.
                    foreach (JObject section in sections)
                    {
                        if (string.Equals(section["SectionType"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            attachedFiles = section["SectionFiles"] as JArray;
                        }

                        if (section["Checks"] is JArray checksArray)
                        {
                            foreach (JObject check in checksArray)
                            {
                                if (string.Equals(check["Type"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                                {
                                    var commentValue = check["Value"]?.ToString();
                                }
                            }
                        }
                    }
                }

                // Same separate-connection lookups as on create, used for the history entry, the
                // audit log and the action entry.
                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(updatedBy, orgId);
                var transitionUserRoleIds = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(updatedBy, orgId)
                                   .Where(r => r.MimetoRoleId.HasValue)
                                   .Select(r => r.MimetoRoleId.Value)
                                   .ToList();
                // Only the first role id is recorded; a user with no role gets null.
                var transitionUserMimetoRoleId = transitionUserRoleIds.Count > 0 ? (int?)transitionUserRoleIds.First() : null;
                var locationDtoToken = GeoHelper.ExtractLocationFromChecks(request.Checks);
                // Records the trigger sent with the request and the state after any transition. If
                // the state did not change, this entry repeats the current state.
                var transitionHistoryEntry = new AuditLogTransitionHistoryDbo
                {
                    StateName = audit.AuditState,
                    WorkflowStateId = null,
                    StateTypeId = audit.AuditStateTypeId,
                    Trigger = request.Trigger,
                    UserId = updatedBy,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = transitionUserMimetoRoleId,
                    TransitionedAt = updatedOn,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    SectionFiles = attachedFiles,
                    Location = locationDtoToken
                };

                // The old checks string is parsed back into a token so old and new values are
                // stored in the same shape; with no stored checks the old value is null.
                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = context.ModuleId,
                    EntityId = auditId,
                    OrganisationId = orgId,
                    OldValue = new AuditLogAuditV2Dbo { Checks = oldChecks?.Checks != null ? JsonConvert.DeserializeObject<JToken>(oldChecks.Checks) : null, State = oldState },
                    NewValue = new AuditLogAuditV2Dbo { State = audit.AuditState, Checks = request.Checks },
                    CreatedBy = updatedBy,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = updatedOn,
                    TransitionHistoryData = transitionHistoryEntry
                };

                // Written without the transaction, as on create, while the audit row update above
                // is still uncommitted.
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);

                // Null checks are stored as SQL null rather than the JSON text "null".
                var serializedChecks = request.Checks != null ? JsonConvert.SerializeObject(request.Checks) : null;

                // Falls back to the previous state name when the resulting state is blank.
                var finalStateName = string.IsNullOrWhiteSpace(audit.AuditState) ? oldState : audit.AuditState;

                // Appends this update's entry to the stored action log, so the log grows with
                // every save, including saves where the state did not change.
                var actionChecksJson = ActionChecksHelper.AppendAction(oldChecks?.ActionChecks, request.Checks, request.ActorContext, new ActionCheckEntryDto
                {
                    UserId = updatedBy,
                    UserName = transitionUserAuditLog?.DisplayName,
                    StateName = finalStateName,
                    DynamicActor = transitionResult.RecordedAction?.DynamicActorKey,
                    TimestampUtc = updatedOn,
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

                // Carries only modification fields. Creation fields and status are set only on the
                // insert fallback below.
                var checksDbo = new AuditV2ChecksDbo
                {
                    AuditId = auditId,
                    OrganisationId = orgId,
                    Checks = serializedChecks,
                    ActionChecks = actionChecksJson,
                    ListPageChecks = listPageChecksJson,
                    ModifiedOn = updatedOn,
                    ModifiedBy = updatedBy
                };

                // Returns the number of rows changed; zero means the audit has no checks row yet.
                var updateChecks = await _auditV2Repo.UpdateAuditV2ChecksAsync(checksDbo, transaction).ConfigureAwait(false);

                // When no checks row was updated and checks were sent, a row is inserted instead,
                // so audits saved without checks can gain them later.
                if (request.Checks != null && updateChecks <= 0)
                {
                    var insertChecks = new AuditV2ChecksDbo
                    {
                        AuditId = auditId,
                        OrganisationId = orgId,
                        Checks = serializedChecks,
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = updatedOn,
                        ModifiedOn = updatedOn,
                        CreatedBy = updatedBy,
                        ModifiedBy = updatedBy,
                        Status = RecordStatus.Active
                    };

                    await _auditV2Repo.InsertAuditV2ChecksAsync(insertChecks, transaction).ConfigureAwait(false);
                }

                // Set after a possible state transition, so allocation uses the state being saved.
                allocationChange.NewStateTypeId = audit.AuditStateTypeId;
                // Runs after both audit and checks rows are written in the transaction. The
                // audit's own id is passed so that its stored allocation does not count as a clash
                // against itself.
                var allocationResponse = await ValidateAllocationOnSaveAsync(transaction, orgId, request.SiteId, auditId, allocation, request.Checks, allocationChange).ConfigureAwait(false);
                if (allocationResponse != null)
                {
                    transaction.Rollback();
                    return allocationResponse;
                }

                var usersModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Users");
                // The `true` argument distinguishes an update sync from the create call, which
                // passes `false` for the same parameter.
                var associationsSynced = await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId,
                    context.ModuleId, auditId, request.CategoryId, request.Checks, updatedBy, true, context.Category.Configuration, usersModuleId).ConfigureAwait(false);
                if (!associationsSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();
                // Nulled for the same reason as on create: the catch must not roll back a
                // committed transaction.
                transaction = null;

                response.Status = ResponseStatus.Success;
                response.Message = "Audit v2 updated successfully.";
                response.Data = new { AuditId = auditId };
                // Tells the client which screen to open next, as decided by the transition.
                response.NextUiScreen = transitionResult.NextUiScreen;

                // On update, notifications are sent only when the state actually changed.
                if (transitionResult.IsEntityStateChanged && transitionResult.Notifications != null && transitionResult.Notifications.Any())
                {
                    // Same footer and parameter set as on create, but keyed by the existing audit
                    // id.
                    var emailFooter = GetValueFromAdditionalSettings(context.Organisation?.AdditionalSettings, "emailFooter");

                    var contextParams = new Dictionary<string, string>
                    {
                        { "auditId", auditId.ToString() },
                        { "auditName", context.Category.Name },
                        { "orgId", orgId.ToString() },
                        { "viewLink", GenerateAuditLink(orgId, auditId) },
                        { "emailFooter", emailFooter }
                    };

                    // Unlike create, no notification is dropped here. Each is mapped with a user
                    // id from `ResolveNotifyUserId`, which gets the audit's creator and the action
                    // log as it was before this save, plus the role id and the dynamic actor key.
                    var notifications = transitionResult.Notifications
                        .Select(n => new DAL.Models.DTOs.NotificationOrchestrator.NotificationOrchestratorRequestDto
                        {
                            TemplateId = n.TemplateId,
                            TargetType = n.TargetType,
                            RecipientScopePolicy = n.RecipientScopePolicy,
                            NotificationContext = new Services.NotificationContextBuilder().Build(orgId, context.ModuleId, "audit_v2", auditId, contextParams),
                            EntityType = "audit_v2",
                            NotifyUserId = Handlers.EntityStateWorkflowHandler.ResolveNotifyUserId(n, audit.CreatedBy, oldChecks?.ActionChecks),
                            NotifyRoleId = n.NotifyRoleId,
                            NotifyDynamicActor = n.DynamicActorKey,
                            EntityContext = new DAL.Models.DTOs.NotificationOrchestrator.EntityContextDto
                            {
                                Parameters = contextParams
                            },
                            ActorContext = request.ActorContext
                        }).ToList();

                    if (notifications.Any())
                    {
                        LogInfo("Pushing AuditV2 update notification events to NSQ");
                        var orchestratorTopicName = System.Configuration.ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                        // This queueing also runs after commit and inside the try, so an exception
                        // here turns a saved update into an `Error` response.
                        NsqHelper.AddToNSQ(notifications, orchestratorTopicName, false);
                    }
                }
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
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
        /// Read-only: no transaction is started and the connection is not opened or closed here.
        /// Returns `Data = { Audit }` with parsed checks and associated modules.
        /// </summary>
        public async Task<BaseResponse> GetAuditDetailsById(int orgId, int auditId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The organisation is checked first so that an unknown org gives its own message
                // rather than a missing-audit message.
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The module id is needed both to fetch the audit and to look up its associations.
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Audit V2");
                // The query returns the response DTO with checks as raw strings, which
                // `ParseChecksJson` turns into tokens.
                var audit = await _auditV2Repo.GetAuditV2ByIdAsync(orgId, moduleId, auditId).ConfigureAwait(false);
                if (audit == null)
                {
                    response.Message = "Audit v2 not found by given ID";
                    return response;
                }

                ParseChecksJson(audit);

                // The list association helper is reused with a single id, and the result is then
                // picked out by that id.
                var associationsForAudit = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                    _connectionString, orgId, moduleId, new List<int> { auditId }, true).ConfigureAwait(false);
                // An audit with no associations gets an empty list rather than null.
                audit.AssociatedModules = associationsForAudit.TryGetValue(auditId, out var auditAssociations) ? auditAssociations : new List<AssociatedModuleRecordDto>();

                response.Status = ResponseStatus.Success;
                response.Message = "Audit v2 fetched successfully.";
                response.Data = new { Audit = audit };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }

        /// <summary>
        /// Starts as `Success`, so only the catch changes the status. An empty result is still a
        /// success with an empty list.
        /// </summary>
        public async Task<BaseResponse> GetAllAudits(int orgId, AuditV2FilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);

            try
            {
                // A null filter becomes a default filter, so the method can read and write its
                // fields below.
                filter = filter ?? new AuditV2FilterParamDto();

                // A missing MAX_PAGE_LIMIT converts to 0, which would cap any requested page limit
                // to 0.
                int maxPageLimit = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // The cap applies only to an explicit limit. For example, with a maximum of 100, a
                // requested limit of 500 becomes 100, while an unset limit is passed on as null.
                if (filter.PageLimit.HasValue && filter.PageLimit.Value > maxPageLimit)
                {
                    filter.PageLimit = maxPageLimit;
                }

                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Audit V2");
                // Site access combines the user's reachable sites with the sites requested in the
                // filter.
                var siteAccess = GetSiteAccess(orgId, moduleId, filter.SiteIds);

                // Requested categories are narrowed to those the user may access.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds, true);

                // Returns the page of audits and the total number of matching records before
                // paging.
                var auditResult = await _auditV2Repo.GetAllAuditsV2Async(orgId, filter, siteAccess).ConfigureAwait(false);
                if (auditResult?.AuditList != null && auditResult.AuditList.Any())
                {
                    foreach (var item in auditResult.AuditList)
                    {
                        // Each row's stored JSON strings are parsed in place; a row that fails to
                        // parse keeps its raw strings and logs the error.
                        ParseChecksJson(item);
                    }
                }
                // Runs even when the list is empty; the helper returns early for null or empty
                // lists.
                await PopulateAssociatedModulesAsync(orgId, moduleId, auditResult.AuditList).ConfigureAwait(false);

                // `Count` is the total number of matches, not the size of the returned page.
                response.Data = new { Audits = auditResult.AuditList, Count = auditResult.TotalRecords };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }

        /// <summary>
        /// Soft-deletes an audit and its checks row in one transaction. Returns `Success` only when
        /// the audit row was actually marked deleted.
        /// </summary>
        public async Task<BaseResponse> DeleteAuditAsync(int orgId, int auditId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // The existence check runs before opening the connection, so an unknown id returns
                // without starting a transaction.
                var audit = await _auditV2Repo.GetAuditV2RecordByIdAsync(orgId, auditId).ConfigureAwait(false);
                if (audit == null)
                {
                    response.Message = "Audit v2 not found by given ID";
                    return response;
                }

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // The current user is recorded as the deleter on both the checks and the audit.
                var deletedBy = _currentUserDetails.CurentUserId;

                // Checks are soft-deleted before the audit; if the audit delete affects no row,
                // the rollback also undoes the checks delete.
                await _auditV2Repo.SoftDeleteAuditV2ChecksByAuditIdAsync(auditId, deletedBy, transaction).ConfigureAwait(false);
                var deletedAudit = await _auditV2Repo.SoftDeleteAuditV2ByIdAsync(orgId, auditId, deletedBy, transaction).ConfigureAwait(false);

                // Zero rows affected means the audit was not deleted, so the checks delete is
                // rolled back as well.
                if (deletedAudit <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Audit v2 delete failed";
                    return response;
                }

                // After this commit `transaction` still points to the committed transaction.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Audit v2 deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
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
        /// Loads the three entities a save needs and the audit module id, stopping at the first one
        /// missing. `IsSuccess` is true only when all three were found.
        /// </summary>
        private async Task<AuditV2ValidationContext> GetAuditV2ValidationContextAsync(int orgId, int siteId, int categoryId)
        {
            var result = new AuditV2ValidationContext { IsSuccess = false };

            var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
            if (organisation == null)
            {
                result.Message = "No Organisation found for given orgId";
                return result;
            }

            var incidentsRepo = new IncidentsRepo(_conn);
            // Returns null both for a site that does not belong to the organisation and for an
            // inactive one, per the message below.
            var site = incidentsRepo.GetLocationByOrgIdAndId(orgId, siteId);
            if (site == null)
            {
                result.Message = "Site not found or inactive for given site Id";
                return result;
            }

            var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Audit V2");

            // The category is looked up as a configuration of the audit module, so a category id
            // belonging to another module reads as not found.
            var configuration = await new CategoryConfigurationsRepo(_connectionString).GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId).ConfigureAwait(false);
            if (configuration == null)
            {
                result.Message = "Audit category not found by ID";
                return result;
            }

            result.IsSuccess = true;
            result.Organisation = organisation;
            result.Site = site;
            result.Category = configuration;
            result.ModuleId = moduleId;

            return result;
        }

        /// <summary>
        /// Builds the audit UID from the organisation's configured attribute list, joins the parts
        /// with the configured separator, and always appends a five-digit serial as the last part.
        /// It throws when the format is missing, empty or contains an unknown attribute.
        /// </summary>
        private async Task<string> GenerateAuditUidAsync(
            int orgId,
            OrganisationDBO organisation,
            LocationDBO site,
            CategoryConfigurationsDbo category)
        {
            // Any of the three entities may be null, in which case its short code is null and the
            // matching part is added as null; `string.Join` writes null as an empty segment.
            var shortCodes = new AuditShortCodesDTO
            {
                OrganisationShortCode = organisation?.OrganisationShortCode,
                SiteShortCode = site?.SiteShortCode,
                AuditTypeShortCode = category?.ShortCode
            };

            // Preferences are read on every call; `PageFlags` holds the UID format along with
            // other page settings.
            var orgPrefs = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            // PageFlags is expected to be a JSON array of objects; the first object holding
            // AuditUIDFormatOptions wins.
            var uidOptionsList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPrefs.PageFlags);
            var uidOptions = uidOptionsList.FirstOrDefault(p => p.ContainsKey("AuditUIDFormatOptions"));

            if (uidOptions == null)
            {
                throw new InvalidOperationException("UID format configuration for Audit not found.");
            }

            // Dictionary values deserialized as object become JObject for nested JSON, which is
            // why the cast targets JObject.
            var uidObj = (uidOptions["AuditUIDFormatOptions"] as JObject)?.ToObject<AuditUIDFormatOptions>();
            if (uidObj == null || uidObj.Attributes == null || !uidObj.Attributes.Any())
            {
                throw new InvalidOperationException("Audit UID format is invalid or incomplete.");
            }

            // Defaults to "/" when no separator is configured, so both the prefix and the serial
            // search below use "/".
            var separator = uidObj.Separator ?? "/";
            // With no optional list configured, every attribute is treated as required.
            var optionalAttributes = uidObj.OptionalAttributes ?? new List<string>();
            // Collects the segments in the configured order; the serial is added only after the
            // loop.
            var parts = new List<string>();

            foreach (var attr in uidObj.Attributes)
            {
                // Only SiteShortCode can be skipped as optional, and only when the site has no
                // short code; any other optional attribute is still added even if empty.
                if (optionalAttributes.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;

                switch (attr)
                {
                    // The serial is appended after the loop, so this case adds nothing here.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "AuditTypeShortCode":
                        parts.Add(shortCodes.AuditTypeShortCode);
                        break;
                    case "CurrentYear":
                        // Two-digit year from UTC, so the year rolls over at UTC midnight on 1
                        // January, not at the organisation's local midnight.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "A_SSC":
                        parts.Add("A");
                        break;
                    default:
                        // An attribute name outside this list aborts creation; the exception is
                        // caught by the caller and reported as an unexpected error.
                        throw new InvalidOperationException($"Unknown UID attribute for Audit: {attr}");
                }
            }

            // The prefix holds every configured segment except the serial and is used to find
            // earlier audits with the same prefix.
            string basePrefix = string.Join(separator, parts);

            // Serial numbers come from the highest existing suffix under the same prefix plus one;
            // a suffix that fails to parse counts as 0. Example: existing "ORG/S1/AT/24/00007" and
            // "ORG/S1/AT/24/00012" with prefix "ORG/S1/AT/24" give 00013. With no match the serial
            // starts at 00001.
            var existingUids = await _auditV2Repo.GetExistingAuditV2UidsAsync(orgId).ConfigureAwait(false);
            // The separator is added to the prefix before matching, so prefix "ORG/S1" finds
            // "ORG/S1/00003" but not "ORG/S10/00003". A suffix with further separators, such as
            // "ORG/S1/X/00003", fails to parse and counts as 0.
            var matchingNums = existingUids
                .Where(uid => uid.StartsWith(basePrefix + separator))
                .Select(uid => int.TryParse(uid.Substring((basePrefix + separator).Length), out var num) ? num : 0)
                .ToList();

            // The maximum is taken before the new part is added, so the serial is always the last
            // segment regardless of where FiveDigitSerialNumber sits in the configured attribute
            // list.
            int maxNum = matchingNums.Any() ? matchingNums.Max() + 1 : 1;
            // D5 pads to five digits but does not cap; serial 100000 is written in full as six
            // digits.
            parts.Add(maxNum.ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Fills `AssociatedModules` on every audit in the list with one association query for all
        /// ids, rather than one query per audit.
        /// </summary>
        private async Task PopulateAssociatedModulesAsync(int orgId, int moduleId, List<AuditV2ResponseDto> audits)
        {
            if (audits == null || !audits.Any()) return;
            var auditIds = audits.Select(a => a.Id).ToList();
            var associationsMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, auditIds, true).ConfigureAwait(false);
            foreach (var audit in audits)
            {
                // Audits with no entry in the map get an empty list, so clients never see null
                // here.
                audit.AssociatedModules = associationsMap.TryGetValue(audit.Id, out var associated) ? associated : new List<AssociatedModuleRecordDto>();
            }
        }

        /// <summary>
        /// Holds the stored values from before the save, which allocation validation compares with
        /// the new ones. On create only `NewStateTypeId` is set.
        /// </summary>
        private sealed class AllocationChange
        {
            public string OldChecksJson { get; set; }
            public DateTime? OldStart { get; set; }
            public DateTime? OldEnd { get; set; }
            /// <summary>
            /// Set by the caller just before validation: on create from the initial state, and on
            /// update after any transition.
            /// </summary>
            public int NewStateTypeId { get; set; }
            public int? OldStateTypeId { get; set; }
        }

        /// <summary>
        /// Checks whether the users picked in allocation checks can be booked for this audit's
        /// dates. It returns null when there is nothing to check or no clash, and otherwise the 409
        /// response built from all clashes found across every check.
        /// </summary>
        private async Task<BaseResponse> ValidateAllocationOnSaveAsync(MySqlTransaction transaction, int orgId, int siteId, int auditId, AllocationPrep prep, JToken checks, AllocationChange change)
        {
            // Nothing to validate when the category has no allocation rules, the module ids could
            // not be resolved, or the request carries no checks.
            if (!prep.Context.HasAllocation || prep.ModuleIds == null || checks == null)
            {
                return null;
            }

            // Reads every module-association check from the sections, including checks that are
            // not user allocation checks; the filter below keeps only the user ones.
            var checkRows = ModuleAssociationHelper.ExtractModuleAssociationChecks(checks["Sections"]);
            // Only checks that are configured as user checks and actually hold at least one
            // selected user take part. ToDictionary throws on a duplicate CheckId.
            var picked = checkRows
                .Where(c => prep.Context.UsersChecks.ContainsKey(c.CheckId) && c.TargetRecordIds.Count > 0)
                .ToDictionary(c => c.CheckId, c => c.TargetRecordIds);
            // No user picked in any allocation check means nothing can clash.
            if (picked.Count == 0)
            {
                return null;
            }

            // The previous pick is read from the checks stored before this save, so only users
            // newly added to a check go through the full evaluation below.
            var before = change.OldChecksJson == null
                ? new Dictionary<string, List<int>>()
                : ReadPickedUsers(JsonConvert.DeserializeObject<JToken>(change.OldChecksJson, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }), prep.Context);

            // Picked users are locked inside the save transaction before conflicts are evaluated,
            // so two concurrent saves allocating the same person are serialised and cannot both
            // pass the clash check.
            await new AllocationRepo(_connectionString)
                .LockUsersAsync(transaction, picked.Values.SelectMany(ids => ids).Distinct()).ConfigureAwait(false);

            // The configured state type ids in which an audit books its users' days.
            var bookedStateIds = prep.Context.Settings.BookedStateIds;
            // An audit holds its allocated users' days only while its state type is one of the
            // configured booked states.
            var holdsDays = bookedStateIds.Contains(change.NewStateTypeId);
            // Holding starts when the new state is booked and the old state was absent or not
            // booked; on create OldStateTypeId is null, so a create straight into a booked state
            // counts as starting to hold.
            var startedHolding = holdsDays && (change.OldStateTypeId == null || !bookedStateIds.Contains(change.OldStateTypeId.Value));
            // Dates count as changed only on update with prior checks; on create OldChecksJson is
            // null, so this is false there.
            var datesChanged = change.OldChecksJson != null &&
                               (change.OldStart?.Ticks != prep.Dates.StartUtc?.Ticks ||
                                change.OldEnd?.Ticks != prep.Dates.EndUtc?.Ticks);

            // One evaluator is shared by every check and both passes of the loop below.
            var evaluator = new AllocationEvaluator(_connectionString);
            // Clashes from every check are collected before returning, so the response lists all
            // conflicting people at once.
            var conflicts = new List<IncidentReporter.DAL.Models.DTOs.AuditV2.AllocationConflictDto>();

            foreach (var check in picked)
            {
                // A check with no earlier pick gets an empty list, so all of its users count as
                // newly added.
                before.TryGetValue(check.Key, out var previous);
                previous = previous ?? new List<int>();

                // `.Value` on both dates is safe here: allocation validation only runs when
                // `HasAllocation` is true, and `PrepareAllocationAsync` has then rejected missing
                // dates. `ExcludeAuditId` keeps this audit's own bookings from counting as
                // clashes.
                var input = new AllocationCheckInput
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    Context = prep.Context,
                    ModuleIds = prep.ModuleIds,
                    CheckId = check.Key,
                    FromUtc = prep.Dates.StartUtc.Value,
                    ToUtc = prep.Dates.EndUtc.Value,
                    TimeZoneId = prep.TimeZoneId,
                    ExcludeAuditId = auditId,
                    HoldsDays = holdsDays
                };

                // Users already allocated before are not re-checked in full; only newly added
                // users get the full evaluation including skills.
                var added = check.Value.Except(previous).ToList();
                // For example, if a check previously held users 1 and 2 and now holds 2 and 3,
                // only user 3 is evaluated here. User 1 was removed and is not evaluated at all.
                conflicts.AddRange(await evaluator.EvaluateAsync(input, added).ConfigureAwait(false));

                // Users kept from before are re-checked when the dates moved or the audit just
                // started holding days, since their existing allocation may now clash; skills were
                // already accepted for them, so that check is skipped.
                if (datesChanged || startedHolding)
                {
                    // The same input object is reused, so this flag stays set for the rest of this
                    // check's evaluation.
                    input.SkipSkills = true;
                    // Continuing the example, user 2, who was kept, is evaluated here only when
                    // the dates moved or the audit just entered a booked state.
                    conflicts.AddRange(await evaluator.EvaluateAsync(input, check.Value.Intersect(previous).ToList()).ConfigureAwait(false));
                }
            }

            // Null means no conflicts; the caller treats any non-null response as a reason to roll
            // back.
            return conflicts.Count == 0 ? null : AllocationConflictResponse(conflicts);
        }

        /// <summary>
        /// Applies the same filter as the current pick in `ValidateAllocationOnSaveAsync`, so the
        /// before and after dictionaries are directly comparable per check id. Null checks give an
        /// empty result.
        /// </summary>
        private static Dictionary<string, List<int>> ReadPickedUsers(JToken checks, DAL.Models.DTOs.AuditV2.AllocationContext context)
        {
            return ModuleAssociationHelper.ExtractModuleAssociationChecks(checks != null ? checks["Sections"] : null)
                .Where(c => context.UsersChecks.ContainsKey(c.CheckId) && c.TargetRecordIds.Count > 0)
                .ToDictionary(c => c.CheckId, c => c.TargetRecordIds);
        }

        /// <summary>
        /// Builds a `Fail` response with HTTP 409 whose message lists each clash as "name -
        /// detail", separated by spaces, and whose data holds the full conflict list.
        /// </summary>
        private static BaseResponse AllocationConflictResponse(List<IncidentReporter.DAL.Models.DTOs.AuditV2.AllocationConflictDto> conflicts)
        {
            return new BaseResponse(ResponseStatus.Fail)
            {
                HttpStatusCode = 409,
                Message = $"Some people cannot be allocated to this audit: {string.Join(" ", conflicts.Select(c => $"{c.UserName} - {c.Detail}"))}",
                Data = conflicts
            };
        }

        /// <summary>
        /// The result of `PrepareAllocationAsync`. Its defaults make an empty preparation safe to
        /// read: `Context` reports no allocation and `Dates` has both sides null.
        /// </summary>
        private sealed class AllocationPrep
        {
            public DAL.Models.DTOs.AuditV2.AllocationContext Context { get; set; } = new DAL.Models.DTOs.AuditV2.AllocationContext();
            /// <summary>
            /// Non-null only for a user-facing validation error; the save stops with this message.
            /// </summary>
            public string Error { get; set; }
            /// <summary>
            /// Null when module ids could not be resolved, which also makes allocation validation
            /// skip.
            /// </summary>
            public DAL.Models.DTOs.AuditV2.AllocationModuleIds ModuleIds { get; set; }
            public DAL.Models.DTOs.AuditV2.AllocationDates Dates { get; set; } = new DAL.Models.DTOs.AuditV2.AllocationDates();
            /// <summary>
            /// Set only when allocation applies; otherwise it stays null and is not used.
            /// </summary>
            public string TimeZoneId { get; set; }
        }

        /// <summary>
        /// Builds the allocation rules and dates for a save. With no incoming checks or unresolved
        /// module ids, it returns an empty context whose HasAllocation is false, so later
        /// allocation steps are skipped.
        /// </summary>
        private async Task<AllocationPrep> PrepareAllocationAsync(int orgId, string ruleSourceJson, JToken incomingChecks)
        {
            // Starts with the default empty context, so an early return means no allocation
            // applies.
            var prep = new AllocationPrep();
            if (incomingChecks == null)
            {
                return prep;
            }

            // The module ids that allocation checks refer to, resolved once per save.
            prep.ModuleIds = await AuditAllocationBll.ResolveModuleIdsAsync(_connectionString).ConfigureAwait(false);
            if (prep.ModuleIds == null)
            {
                return prep;
            }

            // Stays null when the source has no allocation configuration, and `Read` then builds a
            // context without allocation.
            JToken saved = null;
            // Rules are read only when the source JSON mentions AllocationConfiguration. On create
            // the source is the category configuration; on update it is the audit's previously
            // stored checks, so rules stay as they were when the audit was created.
            if (ruleSourceJson != null && ruleSourceJson.Contains("AllocationConfiguration"))
            {
                // DateParseHandling.None keeps date strings as raw strings so they are not
                // reinterpreted before the helpers read them.
                saved = JsonConvert.DeserializeObject<JToken>(ruleSourceJson, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }

            // Reads which checks are user allocation checks and the allocation settings, such as
            // booked state ids, from the rule source.
            prep.Context = IncidentReporter.API.Helpers.AllocationHelper.Read(saved, prep.ModuleIds);
            // Frozen values from the rule source are applied to the incoming checks, which may
            // change them in place; a non-null result is a user-facing error.
            prep.Error = IncidentReporter.API.Helpers.AllocationHelper.ApplyFrozen(incomingChecks, prep.Context, prep.ModuleIds);
            if (prep.Error != null || !prep.Context.HasAllocation)
            {
                return prep;
            }

            // Allocation dates are read in the organisation's time zone and converted to UTC.
            prep.TimeZoneId = new OrganisationRepo(_connectionString).GetTimeZoneByOrgId(orgId);
            prep.Dates = IncidentReporter.API.Helpers.AllocationHelper.GetDates(incomingChecks, prep.Context, prep.TimeZoneId);
            // When allocation applies, both From and To dates are required, unlike the general
            // audit period.
            prep.Error = ValidateAllocationDates(prep.Dates);
            return prep;
        }

        /// <summary>
        /// Unlike the audit period, both allocation dates must be present; the range itself is then
        /// checked with the same start-after-end rule.
        /// </summary>
        private string ValidateAllocationDates(DAL.Models.DTOs.AuditV2.AllocationDates dates)
        {
            if (!dates.StartUtc.HasValue || !dates.EndUtc.HasValue)
            {
                return "The From and To dates of the audit are required.";
            }

            return ValidateDateRange(dates.StartUtc, dates.EndUtc);
        }

        /// <summary>
        /// Dates found in the checks take priority over the request's StartDate and EndDate, each
        /// side independently; either may remain null.
        /// </summary>
        private AuditV2Period ResolveAuditPeriod(int orgId, JToken checks, DateTime? requestStart, DateTime? requestEnd)
        {
            // A separate connection is used for the time zone lookup, so this works while `_conn`
            // is still closed.
            var timeZoneId = new OrganisationRepo(_connectionString).GetTimeZoneByOrgId(orgId);
            // Reads a start and end from date fields in the checks, interpreted in the
            // organisation's time zone.
            var checkPeriod = AuditV2DateHelper.ReadPeriod(checks, timeZoneId);

            // For example, checks with only a start S, and a request with start R and end E, give
            // the period S–E.
            return new AuditV2Period
            {
                StartUtc = checkPeriod.StartUtc ?? requestStart,
                EndUtc = checkPeriod.EndUtc ?? requestEnd
            };
        }

        /// <summary>
        /// Only rejects start after end. Equal dates and missing dates pass.
        /// </summary>
        private string ValidateDateRange(DateTime? startDate, DateTime? endDate)
        {
            // For example, start and end on the same instant pass, and start one second after end
            // fails.
            if (startDate.HasValue && endDate.HasValue && startDate.Value > endDate.Value)
            {
                return "Audit start date cannot be after end date";
            }

            return null;
        }

        /// <summary>
        /// A column that fails to parse leaves Checks unset, while the action and list-page fields
        /// fall back to the raw string. The literal "null" is treated as empty.
        /// </summary>
        private void ParseChecksJson(AuditV2ResponseDto audit)
        {
            // Each of the three columns is parsed on its own, so a failure in one does not stop
            // the others.
            if (audit == null) return;

            if (!string.IsNullOrWhiteSpace(audit.ChecksString) && audit.ChecksString != "null")
            {
                try
                {
                    // On failure `Checks` keeps whatever value it already had, and the error is
                    // logged.
                    audit.Checks = JToken.Parse(audit.ChecksString);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }

            if (!string.IsNullOrWhiteSpace(audit.ActionChecksString) && audit.ActionChecksString != "null")
            {
                try
                {
                    audit.ActionChecks = JToken.Parse(audit.ActionChecksString);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                    // The raw text is kept so clients still receive the action log even when it is
                    // not valid JSON.
                    audit.ActionChecks = audit.ActionChecksString;
                }
            }

            if (!string.IsNullOrWhiteSpace(audit.ListPageChecksString) && audit.ListPageChecksString != "null")
            {
                try
                {
                    audit.ListPageChecks = JToken.Parse(audit.ListPageChecksString);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                    // As with action checks, the raw string is returned in place of a parsed
                    // token.
                    audit.ListPageChecks = audit.ListPageChecksString;
                }
            }
        }

        /// <summary>
        /// Maps audits to the records a report template receives. Created and modified dates use
        /// the mapper's default date format in the organisation's time zone, while start and end
        /// dates use `EXPORTS_DATE_FORMAT`, defaulting to "dd-MMM-yyyy". List-page checks fall back
        /// to the raw string when parsing failed, and full checks come from the map keyed by audit
        /// id.
        /// </summary>
        private static JArray BuildAuditV2ListRecords(List<AuditV2ResponseDto> audits, string timeZoneId, IDictionary<int, string> checksByRecordId)
        {
            var exportDateFormat = System.Configuration.ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"] ?? "dd-MMM-yyyy";

            return new JsReportRecordMapper<AuditV2ResponseDto>()
                .Text("Uid", audit => audit.Uid)
                .Text("SiteName", audit => audit.SiteName)
                .Text("CategoryName", audit => audit.CategoryName)
                .Text("AuditState", audit => audit.AuditState)
                .Text("CreatedByName", audit => audit.CreatedByName)
                .LocalDate("CreatedOn", audit => audit.CreatedOn, timeZoneId)
                .LocalDate("ModifiedOn", audit => audit.ModifiedOn, timeZoneId)
                .LocalDate("StartDate", audit => audit.StartDate, timeZoneId, exportDateFormat)
                .LocalDate("EndDate", audit => audit.EndDate, timeZoneId, exportDateFormat)
                .ListPageChecks(audit => audit.ListPageChecks ?? audit.ListPageChecksString)
                .Checks(checksByRecordId, record => record.Id)
                .Build(audits);
        }

        /// <summary>
        /// Exports every audit matching the filter, first through a report template and, when none
        /// handles it, as a CSV file. The file is written under the site root and uploaded, and the
        /// response returns its relative path.
        /// </summary>
        public async Task<BaseResponse> ExportAllAudits(int orgId, AuditV2FilterParamDto filterParams)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter is rejected here, unlike the list endpoint, which replaces it with
                // a default.
                if (filterParams == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    // The missing organisation is reported with HTTP 404.
                    response.HttpStatusCode = 404;
                    return response;
                }

                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Audit V2");
                // The same site and category access rules as the list endpoint apply, so an export
                // never contains rows the user could not list.
                var siteAccess = GetSiteAccess(orgId, moduleId, filterParams.SiteIds);
                filterParams.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filterParams.CategoryIds, true);

                // Paging is cleared so the export covers every matching audit.
                filterParams.PageNumber = null;
                filterParams.PageLimit = null;

                var auditsResult = await _auditV2Repo.GetAllAuditsV2Async(orgId, filterParams, siteAccess).ConfigureAwait(false);
                // A null list becomes empty, so an export with no matches still produces a file
                // with headers only.
                var auditsForExport = auditsResult.AuditList ?? new List<AuditV2ResponseDto>();

                var timeZoneByOrgId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // The current time in the organisation's zone; it is used only to stamp the file
                // name.
                var orgDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZoneByOrgId);

                var attachmentsFolder = System.Configuration.ConfigurationManager.AppSettings["AUDIT_EXPORTS_FOLDER"] ?? "Exports/Audits";
                // Resolved under the web application root through the current HTTP context, so
                // this requires a live request.
                var attachmentsFullPath = System.Web.HttpContext.Current.Server.MapPath($"~/{attachmentsFolder}");
                if (!System.IO.Directory.Exists(attachmentsFullPath))
                {
                    // The folder is created on first use.
                    System.IO.Directory.CreateDirectory(attachmentsFullPath);
                }

                var fileDateFormat = System.Configuration.ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"] ?? "yyyyMMddHHmmss";
                // For example, with the default format, an export at local time 14:05:09 gets a
                // name ending in the date followed by "140509".
                var fileName = $"{"TELMEVO_Audits_"}{orgDateTime.ToString(fileDateFormat)}";
                // Receives the record ids and a callback that builds records from the checks
                // loaded for those ids, so checks are only read if a template takes the export.
                var templateResponse = await JsReportListExporter.TryExportAsync(new JsReportListExportRequest
                {
                    ConnectionString = _connectionString,
                    OrgId = orgId,
                    ModuleId = moduleId,
                    ModuleKey = "Audit V2",
                    Organisation = organisation,
                    TimeZoneId = timeZoneByOrgId,
                    OrgDateTime = orgDateTime,
                    ExportsFolder = attachmentsFolder,
                    FileName = fileName,
                    SelectedColumns = filterParams.Columns,
                    ChecksTable = ModuleChecksTable.AuditV2,
                    RecordIds = auditsForExport.Select(record => record.Id),
                    BuildRecords = checks => BuildAuditV2ListRecords(auditsForExport, timeZoneByOrgId, checks),
                    LogError = exception => LogError(exception)
                }).ConfigureAwait(false);
                // A non-null result means a report template handled the export; CSV is the
                // fallback only when it returns null.
                if (templateResponse != null)
                {
                    return templateResponse;
                }

                // The CSV path uses only the fixed columns chosen by `Columns`; checks are not
                // included.
                var dt = ConvertAuditsToDataTableWithCustomColumns(auditsForExport, filterParams, timeZoneByOrgId);

                // The relative path is both the upload key and the path returned to the client.
                var relativePath = Path.Combine(attachmentsFolder, $"{fileName}{".csv"}");
                var finalPath = System.Web.HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));

                // The file is written to local disk first and then uploaded from there.
                ExcelHelper.WriteDataToCSV(dt, finalPath);
                AttachmentsHelper.UploadFileToS3(finalPath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new ExportResponse { FilePath = relativePath };
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // Unlike the other methods here, the exception message itself is returned to the
                // caller.
                response.Message = ex.Message;
                LogError(ex);
                return response;
            }
        }

        /// <summary>
        /// Renders a single audit to a PDF through a configured report template, optionally for one
        /// section, uploads the file, and returns its relative path. Dates in the payload are the
        /// organisation's local times.
        /// </summary>
        public async Task<BaseResponse> ExportAuditV2PDFAsync(int orgId, int auditId, int? sectionId = null)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                // Membership is checked from the organisations associated with the current user.
                var organisations = organisationRepo.GetAssociatedOrganisation(_currentUserDetails.CurentUserId);
                // Only members of the organisation can export, and failure is reported as 404.
                if (!organisations.Contains(orgId))
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Audit V2");
                var audit = await _auditV2Repo.GetAuditV2ByIdAsync(orgId, moduleId, auditId).ConfigureAwait(false);
                if (audit == null)
                {
                    // A missing audit is reported with an error code and HTTP 404 but no message.
                    response.ErrorCode = ErrorCode.Dashboard_NoDataFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Parsing happens before the dates are changed, so the checks tokens are available
                // for the payload and the name maps below.
                ParseChecksJson(audit);

                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // Dates are converted to the organisation's local time before the payload is
                // built; the "o" format then gives local values without a UTC marker.
                audit.CreatedOn = TimeConverter.LocalTime(audit.CreatedOn, timeZone);
                audit.ModifiedOn = TimeConverter.LocalTime(audit.ModifiedOn, timeZone);
                if (audit.StartDate.HasValue) audit.StartDate = TimeConverter.LocalTime(audit.StartDate.Value, timeZone);
                if (audit.EndDate.HasValue) audit.EndDate = TimeConverter.LocalTime(audit.EndDate.Value, timeZone);

                // An empty object stands in for missing checks, so the name map builders and the
                // payload always receive a token.
                var checksToken = audit.Checks ?? new JObject();
                var actionChecksToken = audit.ActionChecks;
                // The transition history is read from the checks row, since the audit query does
                // not include it.
                var auditV2Checks = await _auditV2Repo.GetAuditChecksAsync(auditId).ConfigureAwait(false);
                var transitionHistory = auditV2Checks?.TransitionHistory;

                var orgDbo = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                // Banner and name default to empty strings when the organisation row is missing.
                var orgBannerPath = orgDbo?.OrganisationBanner ?? string.Empty;
                var organisationName = orgDbo?.OrganisationName ?? string.Empty;
                // The organisation's own label for the module is used in the payload, falling back
                // to the fixed name when none is set.
                var moduleCustomName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName(orgId, "Audit V2");
                if (string.IsNullOrWhiteSpace(moduleCustomName)) moduleCustomName = "Audit V2";

                // Unlike the list export, there is no default folder here; a missing setting stops
                // the export with `Error`.
                var attachmentsFolder = System.Configuration.ConfigurationManager.AppSettings["AUDIT_EXPORTS_FOLDER"];
                if (string.IsNullOrWhiteSpace(attachmentsFolder))
                {
                    response.Message = "Configuration key 'AUDIT_EXPORTS_FOLDER' is missing or empty.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Slashes in the UID are replaced so it cannot add folders to the file path.
                var auditUid = audit.Uid?.Replace('/', '_');
                // The file extension comes from the template configuration for this module,
                // category and optional section.
                var extension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(_connectionString, orgId, moduleId, audit.CategoryId, sectionId).ConfigureAwait(false);
                var relativePath = Path.Combine(attachmentsFolder, JsReportPdfExportHelper.BuildExportFileName(
                    "TELMEVO_Audits_", auditUid, audit.CategoryName, extension, timeZone));
                var filePath = System.Web.HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                var fileDirectory = Path.GetDirectoryName(filePath);
                // The directory of the full file path is created, which also covers subfolders in
                // the configured export folder.
                if (!System.IO.Directory.Exists(fileDirectory)) System.IO.Directory.CreateDirectory(fileDirectory);

                // Maps user ids found in checks to names so the template can show people rather
                // than ids.
                var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksToken(checksToken, _connectionString);
                var moduleAssociationNameMap = await ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken).ConfigureAwait(false);
                // Action trackers linked to this audit are loaded before rendering and merged into
                // the payload.
                var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(_connectionString, orgId, auditId, moduleId).ConfigureAwait(false);

                // The payload is built inside a callback, so it is only assembled if the helper
                // actually renders with a template.
                var rendered = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString, orgId, moduleId, audit.CategoryId,
                    () =>
                    {
                        var auditPayload = new Newtonsoft.Json.Linq.JObject
                        {
                            ["Id"] = audit.Id,
                            ["Uid"] = audit.Uid ?? string.Empty,
                            ["OrganisationId"] = orgId,
                            ["OrganisationName"] = organisationName ?? string.Empty,
                            ["OrganisationBanner"] = orgBannerPath ?? string.Empty,
                            ["SiteId"] = audit.SiteId,
                            ["SiteName"] = audit.SiteName ?? string.Empty,
                            ["CategoryId"] = audit.CategoryId,
                            ["CategoryName"] = audit.CategoryName ?? string.Empty,
                            ["StatusName"] = audit.AuditState ?? string.Empty,
                            ["AuditState"] = audit.AuditState ?? string.Empty,
                            ["AuditStateTypeId"] = audit.AuditStateTypeId,
                            ["StartDate"] = audit.StartDate?.ToString("o") ?? string.Empty,
                            ["EndDate"] = audit.EndDate?.ToString("o") ?? string.Empty,
                            ["CreatedOn"] = audit.CreatedOn.ToString("o"),
                            ["ModifiedOn"] = audit.ModifiedOn.ToString("o"),
                            ["InitiatedBy"] = audit.CreatedBy,
                            ["InitiatedByName"] = audit.CreatedByName ?? string.Empty,
                            ["ModuleCustomName"] = moduleCustomName ?? string.Empty
                        };

                        // Combines the audit fields, checks, transition history, action log and
                        // the name maps into the common payload shape for report templates.
                        var payload = JsReportNormaliser.BuildBasePayload("Audit V2", auditPayload, checksToken,
                            InspectionV2JsReportPayloadBuilder.ToToken(transitionHistory), actionChecksToken, timeZone, userIdNameMap, moduleAssociationNameMap);
                        JsReportPdfExportHelper.ApplyAssociatedActionTracker(payload, associatedActionTrackers);
                        // Media URLs in the payload are normalised as the last step, after the
                        // action trackers are added.
                        JsReportNormaliser.NormaliseMediaUrls(payload);
                        return Task.FromResult(payload);
                    },
                    filePath,
                    message => LogInfo(message),
                    exception => LogError(exception), sectionId).ConfigureAwait(false);
                // False means no PDF template is set for this module or category; there is no
                // other renderer to fall back to.
                if (!rendered)
                {
                    response.Message = "PDF template is not configured for this module/category.";
                    return response;
                }

                // The file is uploaded only after a successful render.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                // The path is wrapped in `BaseResponseData.ExportResponse` here, while the list
                // export puts an `ExportResponse` directly in `Data`.
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = relativePath }
                };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex);
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
                return response;
            }
        }

        /// <summary>
        /// Builds the CSV table with a fixed column order whatever order the columns were requested
        /// in, and only the columns chosen by `ShouldIncludeColumn`. No selection means all seven
        /// columns.
        /// </summary>
        private DataTable ConvertAuditsToDataTableWithCustomColumns(
            List<AuditV2ResponseDto> auditList,
            AuditV2FilterParamDto exportFilter,
            string timeZoneByOrgId)
        {
            auditList = auditList ?? new List<AuditV2ResponseDto>();
            DataTable dt = new DataTable();
            var selectedColumns = exportFilter?.Columns ?? new List<string>();

            // Each column accepts several request names; for example "AuditUID" and "Uid" both
            // select the UID column.
            bool includeAuditUid = ShouldIncludeColumn(selectedColumns, "AuditUID", "Uid");
            bool includeCreatedOn = ShouldIncludeColumn(selectedColumns, "CreatedOn");
            bool includeSite = ShouldIncludeColumn(selectedColumns, "Site", "SiteName");
            bool includeCategory = ShouldIncludeColumn(selectedColumns, "Type", "AuditType", "CategoryName");
            bool includeStatus = ShouldIncludeColumn(selectedColumns, "Status", "AuditState");
            bool includeStartDate = ShouldIncludeColumn(selectedColumns, "StartDate", "AuditFromDate");
            bool includeEndDate = ShouldIncludeColumn(selectedColumns, "EndDate", "AuditToDate");

            if (includeAuditUid) dt.Columns.Add("Audit UID");
            if (includeCreatedOn) dt.Columns.Add("Created On");
            if (includeSite) dt.Columns.Add("Site");
            if (includeCategory) dt.Columns.Add("Category");
            if (includeStatus) dt.Columns.Add("Status");
            if (includeStartDate) dt.Columns.Add("Start Date");
            if (includeEndDate) dt.Columns.Add("End date");

            foreach (var item in auditList)
            {
                var dataRow = dt.NewRow();
                // The setting is read again for each row; the default is "dd-MMM-yyyy".
                var exportDateFormat = System.Configuration.ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"] ?? "dd-MMM-yyyy";

                if (includeAuditUid) dataRow["Audit UID"] = item.Uid;
                // Dates are written as ="..." so spreadsheet programs show the text as given
                // instead of converting it to their own date format.
                if (includeCreatedOn) dataRow["Created On"] = item.CreatedOn != DateTime.MinValue ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(item.CreatedOn, timeZoneByOrgId), exportDateFormat)}\"" : string.Empty;
                if (includeSite) dataRow["Site"] = item.SiteName;
                if (includeCategory) dataRow["Category"] = item.CategoryName;
                if (includeStatus) dataRow["Status"] = item.AuditState;
                // Start and end are left blank when unset; created-on is blank when it holds
                // `DateTime.MinValue`.
                if (includeStartDate) dataRow["Start Date"] = item.StartDate.HasValue ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(item.StartDate.Value, timeZoneByOrgId), exportDateFormat)}\"" : string.Empty;
                if (includeEndDate) dataRow["End date"] = item.EndDate.HasValue ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(item.EndDate.Value, timeZoneByOrgId), exportDateFormat)}\"" : string.Empty;

                dt.Rows.Add(dataRow);
            }

            return dt;
        }

        /// <summary>
        /// With no columns selected every column is included; otherwise a column is included if any
        /// of its names matches, ignoring case.
        /// </summary>
        private static bool ShouldIncludeColumn(ICollection<string> selectedColumns, params string[] candidateKeys)
        {
            // Both a null and an empty selection mean "all columns".
            if (selectedColumns == null || selectedColumns.Count == 0)
            {
                return true;
            }

            foreach (var key in candidateKeys)
            {
                // For example, a selection of ["status"] includes the status column through the
                // case-insensitive match with "Status".
                if (selectedColumns.Any(c => string.Equals(c, key, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Throws when the base URL is missing. It is called after commit, so this failure reports
        /// an error on a saved audit.
        /// </summary>
        private string GenerateAuditLink(int orgId, int auditId)
        {
            // The base URL is resolved per organisation from the named setting.
            var portalLink = Helpers.PortalLinkHelper.PortalLink("AUDIT_V2_BASE_URL", orgId);
            if (string.IsNullOrWhiteSpace(portalLink))
            {
                throw new System.Exception("AUDIT_V2_BASE_URL is not configured.");
            }
            // Trailing slashes are trimmed so exactly one slash separates the base from the path.
            // For example, org 7 and audit 42 give the base followed by "/#/audit-v2/view/7/42".
            return $"{portalLink.TrimEnd('/')}/#/audit-v2/view/{orgId}/{auditId}";
        }

        /// <summary>
        /// Returns the string value for the key. A missing, empty or non-string setting gives the
        /// default footer; invalid JSON throws.
        /// </summary>
        private string GetValueFromAdditionalSettings(string additionalSettingsJson, string key)
        {
            if (!string.IsNullOrWhiteSpace(additionalSettingsJson))
            {
                // The whole settings string is parsed on every call; JSON that is not an object
                // also throws here.
                var settings = JObject.Parse(additionalSettingsJson);
                var value = settings?[key];
                if (value != null && value.Type == JTokenType.String)
                {
                    return value.ToString();
                }
            }
            // Used whenever the key is absent, is not a string, or the settings are blank.
            return "TELMEVO Team";
        }
    }
}

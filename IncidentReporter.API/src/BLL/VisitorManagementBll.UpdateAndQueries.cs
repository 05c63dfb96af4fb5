/*
 * Updates, fetches, lists and soft-deletes visitor management records for one organisation, each
 * public method returning a BaseResponse that starts as Fail and becomes Error when an exception
 * is caught. The update path reads the existing record, validates input and runs the workflow
 * transition. Only then does it open the shared `_conn` and write the visitor row, its checks row,
 * module associations and the linked visitor user inside one transaction. Trigger, notification
 * and timer events are published only after commit. The two read methods attach associated module
 * records, and methods that open `_conn` close it in `finally` so early returns and exceptions
 * leave it closed.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;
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
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class VisitorManagementBll : BaseBLL
    {
        /// <summary>
        /// Reads and the workflow transition happen before any transaction exists, and external
        /// events are published only after commit, so a rolled-back update never emits events.
        /// </summary>
        public async Task<BaseResponse> UpdateVisitorManagementByIdAsync(int orgId, int visitorId, DAL.Models.DTOs.VisitorManagement.UpdateVisitorManagementRequestDto request)
        {
            // Starting as Fail lets every early return report failure just by setting a message.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until the transaction begins and is reset after commit, so the catch
            // block's `transaction?.Rollback()` does nothing for failures before BeginTransaction
            // or after Commit.
            MySqlTransaction transaction = null;
            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // This module id is reused for validation, the workflow, association sync, the
                // trigger event, notifications and the timer event.
                int moduleId = new TaltetorRepo(_conn)
                    .GetMimetoModuleIdByModuleName("Visitor Management");

                // The existing row supplies the current state, creator, Uid and creation fields
                // that the rebuilt row must keep.
                var existingVisitor = await _visitorManagementRepo.GetRecordByIdAsync(orgId, visitorId).ConfigureAwait(false);
                if (existingVisitor == null)
                {
                    response.Message = "Visitor Management not found by given ID";
                    return response;
                }

                // Validation reports problems as a message string, and a null or whitespace result
                // means the input passed.
                string validationError = await ValidateInputAsync(orgId, request.SiteId, request.CategoryId, moduleId)
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // Workflow dimensions depend only on the requested category id.
                var workflowDimensions = API.Handlers.EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

                // Only roles that have an MIMETO role id are passed to the workflow. The first of
                // them is recorded on the audit entry.
                var userMimetoRoles = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                // The handler receives the current state and the requested trigger, plus the same
                // response object this method returns.
                var transitionResult = await new Handlers.EntityStateWorkflowHandler()
                    .ExecuteWorkflowTransitionAsync(
                        orgId: orgId,
                        moduleId: moduleId,
                        entityId: existingVisitor.Id,
                        currentEntityState: existingVisitor.VisitorState,
                        userId: _currentUserDetails.CurentUserId,
                        userMimetoRoles: userMimetoRoles,
                        createdBy: existingVisitor.CreatedBy,
                        trigger: request.Trigger,
                        comments: request.Comments,
                        response: response,
                        actionsTaken: null,
                        dimensions: workflowDimensions,
                        actorContext: request.ActorContext)
                    .ConfigureAwait(false);

                // On a failed transition nothing has been written, and the response is returned as
                // the handler left it, still Fail unless changed there.
                if (!transitionResult.IsSuccess) return response;

                bool isEntityStateChanged = transitionResult.IsEntityStateChanged;
                // Without a state change the stored state and type id carry forward, so later
                // audit and timer data always have a state.
                string newEntityState = isEntityStateChanged ? transitionResult.NewState : existingVisitor.VisitorState;
                int? newStateTypeId = isEntityStateChanged ? transitionResult.NewStateTypeId : existingVisitor.VisitorStateTypeId;

                // A changed state must come with a type id. Rejecting the null case here
                // guarantees the `newStateTypeId.Value` read in the row below cannot throw.
                if (isEntityStateChanged && newStateTypeId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;
                // The visitor's name, phone and country code are pulled from the submitted checks
                // and used for the linked user and the notification parameters.
                var checksData = ExtractVisitorDataFromChecks(request.Checks);
                var usersRepo = new UsersRepo(_conn);
                // A blank country code gives 0, which is later turned into a null CountryId on the
                // visitor user.
                int visitorCountryId = !string.IsNullOrWhiteSpace(checksData.CountryCode)
                    ? usersRepo.GetCountryIdByCountryCode(checksData.CountryCode)
                    : 0;

                // The row is rebuilt whole: identity and creation fields are copied from the
                // existing record, site and category come from the request, modification is
                // stamped with this request's time and user, and Status is forced to Active.
                var visitorToUpdate = new VisitorManagementDbo
                {
                    Id = existingVisitor.Id,
                    Uid = existingVisitor.Uid,
                    OrganisationId = existingVisitor.OrganisationId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    VisitorState = isEntityStateChanged ? newEntityState : existingVisitor.VisitorState,
                    VisitorStateTypeId = isEntityStateChanged ? newStateTypeId.Value : existingVisitor.VisitorStateTypeId,
                    CreatedOn = existingVisitor.CreatedOn,
                    ModifiedOn = utcNow,
                    CreatedBy = existingVisitor.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // This lookup builds its repository from the connection string rather than the
                // shared `_conn`, which is not open yet at this point.
                var userDetails = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(currentUserId, orgId);
                // The stored history is loaded and appended to, then the whole list is
                // re-serialised into the checks row below.
                var auditTransitions = GetExistingTransitionHistory(visitorId);
                var geoLocation = API.Helpers.GeoHelper.ExtractLocationFromChecks(request.Checks);

                // A history entry is added only when a trigger was sent. If the workflow did not
                // change state, the entry records the unchanged state name and type id.
                if (!string.IsNullOrWhiteSpace(request.Trigger))
                {
                    auditTransitions.Add(new AuditLogTransitionHistoryDbo
                    {
                        StateName = newEntityState,
                        WorkflowStateId = null,
                        StateTypeId = newStateTypeId,
                        Trigger = request.Trigger,
                        UserId = currentUserId,
                        UserName = userDetails?.DisplayName,
                        UserMimetoRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null,
                        TransitionedAt = DateTime.UtcNow,
                        CreatedByPicture = userDetails?.Photo,
                        Location = geoLocation
                    });
                }

                // The connection opens only now, so every write from here to Commit shares a
                // single transaction.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                int updateRows = await _visitorManagementRepo.UpdateAsync(visitorToUpdate, transaction)
                    .ConfigureAwait(false);
                // Zero affected rows rolls back and fails the call before any checks or
                // association writes.
                if (updateRows <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Visitor Management update failed";
                    return response;
                }

                var checks = new VisitorManagementChecksDbo
                {
                    VisitorManagementId = visitorId,
                    OrganisationId = orgId,
                    Checks = request.Checks?.ToString(Newtonsoft.Json.Formatting.None),
                    ModifiedOn = utcNow,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active,
                    TransitionHistory = JsonConvert.SerializeObject(auditTransitions)
                };

                // This is update-then-insert. If no checks row exists yet, the update touches 0
                // rows, and the same object is inserted with creation fields set to this request's
                // time and user.
                int checksRows = await _visitorManagementRepo.UpdateChecksAsync(checks, transaction)
                    .ConfigureAwait(false);

                if (checksRows <= 0)
                {
                    checks.CreatedOn = utcNow;
                    checks.CreatedBy = currentUserId;
                    await _visitorManagementRepo.InsertChecksAsync(checks, transaction)
                        .ConfigureAwait(false);
                }

                // A false result rolls back everything in the transaction, including the visitor
                // row and checks already written.
                bool syncSuccess = await API.Helpers.ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, visitorId, request.CategoryId,
                    request.Checks, currentUserId, isUpdate: true).ConfigureAwait(false);
                if (!syncSuccess)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // The linked visitor user is updated only when a positive id exists. Missing names
                // become empty strings, while code and phone are trimmed and may stay null.
                if (existingVisitor.VisitorUserId != null && existingVisitor.VisitorUserId > 0)
                {
                    usersRepo.UpdateVisitorUserDetails(new UserDBO
                    {
                        Id = existingVisitor.VisitorUserId.Value,
                        FirstName = checksData.FirstName?.Trim() ?? string.Empty,
                        LastName = checksData.LastName?.Trim() ?? string.Empty,
                        CountryId = visitorCountryId > 0 ? visitorCountryId : (int?)null,
                        CountryCode = checksData.CountryCode?.Trim(),
                        MobileNumber = checksData.Phone?.Trim()
                    }, transaction);
                }

                // Clearing the reference after commit keeps the catch block from rolling back a
                // committed transaction if a later publish step throws.
                transaction.Commit();
                transaction = null;

                // The trigger event goes out only on a real state change and carries both the
                // previous and new type ids. The callback URL is included only when an API base
                // URL is configured.
                if (isEntityStateChanged)
                {
                    API.Helpers.ModuleTriggerHelper.PublishTriggerEvent(new DAL.Models.DTOs.ModuleTrigger.ModuleTriggerEventDto
                    {
                        OrgId = orgId,
                        SourceModuleId = moduleId,
                        SourceRecordId = visitorId,
                        TriggerEvent = "record_updated",
                        CurrentUserId = currentUserId,
                        PreviousStateTypeId = existingVisitor.VisitorStateTypeId,
                        NewStateTypeId = newStateTypeId,
                        SourceModuleTypeId = request.CategoryId,
                        SourceChecksJson = NormalizeTableSectionsForRead(request.Checks)?.ToString(Formatting.None),
                        SourceDbColumns = API.Helpers.ModuleTriggerHelper.ExtractDbColumns(visitorToUpdate),
                        CallbackUrl = !string.IsNullOrEmpty(_apiBaseUrl)
                            ? $"{_apiBaseUrl}/Organisations/{orgId}/VisitorManagement/TriggerCallback"
                            : null
                    });
                }

                var updateActorContext = request.ActorContext;
                // One parameter dictionary is shared by every notification built below, so later
                // additions to it are seen by all of them.
                var updateContextParams = new Dictionary<string, string>
                {
                    { "visitorManagementId", visitorId.ToString() },
                    { "orgId", orgId.ToString() },
                    { "viewLink", GenerateVisitorManagementLink(orgId, visitorId) },
                    { "emailFooter", await GetEmailFooterAsync(orgId).ConfigureAwait(false) }
                };

                if (!string.IsNullOrWhiteSpace(checksData.Name))
                {
                    // The visitor name is added only when the checks held a non-blank one.
                    updateContextParams["visitorName"] = checksData.Name;
                }

                var updateNotifications = new List<DAL.Models.DTOs.NotificationOrchestrator.NotificationOrchestratorRequestDto>();
                // Notifications come only from a state change that produced workflow
                // notifications. Each is mapped with entity type "visitor" and event "Update",
                // with the notify user resolved from the notification and current user.
                if (isEntityStateChanged && transitionResult.Notifications != null && transitionResult.Notifications.Any())
                {
                    updateNotifications.AddRange(transitionResult.Notifications.Select(notification => new DAL.Models.DTOs.NotificationOrchestrator.NotificationOrchestratorRequestDto
                    {
                        TemplateId = notification.TemplateId,
                        TargetType = notification.TargetType,
                        RecipientScopePolicy = notification.RecipientScopePolicy,
                        EntityType = "visitor",
                        EventType = "Update",
                        ModuleId = moduleId,
                        NotifyUserId = Handlers.EntityStateWorkflowHandler.ResolveNotifyUserId(notification, currentUserId, null),
                        NotifyRoleId = notification.NotifyRoleId,
                        NotifyDynamicActor = notification.DynamicActorKey,
                        ActorContext = updateActorContext,
                        EntityContext = new DAL.Models.DTOs.NotificationOrchestrator.EntityContextDto { Parameters = updateContextParams }
                    }));
                }

                if (updateNotifications.Any())
                {
                    // Both the queued notifications and the shared parameter dictionary are passed
                    // in before anything is sent to the queue.
                    await AddPdfLinkToContextAsync(orgId, visitorId, updateNotifications, updateContextParams)
                        .ConfigureAwait(false);

                    // The topic name comes from app settings and is logged alongside the count and
                    // actor context for tracing.
                    var updateTopic = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                    this.LogInfo(
                        $"[VM-Notify] Orchestrator | visitorId={visitorId} orgId={orgId} " +
                        $"count={updateNotifications.Count} topic={updateTopic} " +
                        $"actorContext={JsonConvert.SerializeObject(updateActorContext)}",
                        null, nameof(UpdateVisitorManagementByIdAsync));
                    API.Helpers.NsqHelper.AddToNSQ(updateNotifications, updateTopic);
                }
                else
                {
                    // The skip log records the new state, whether it changed, and how many
                    // notifications the workflow returned, to explain why nothing was queued.
                    this.LogInfo(
                        $"[VM-Notify] Orchestrator skipped | visitorId={visitorId} orgId={orgId} " +
                        $"newState={newEntityState} stateChanged={isEntityStateChanged} " +
                        $"stateRouterNotifications={transitionResult.Notifications?.Count ?? 0}",
                        null, nameof(UpdateVisitorManagementByIdAsync));
                }

                // The timer event is published on every successful update, whether or not the
                // state changed, with the resulting state name used as its trigger event.
                PublishVisitorManagementTimerEvent(
                    moduleId: moduleId,
                    orgId: orgId,
                    recordId: existingVisitor.Id,
                    uid: visitorToUpdate.Uid,
                    state: newEntityState,
                    stateTypeId: newStateTypeId,
                    categoryId: request.CategoryId,
                    siteId: request.SiteId,
                    checks: request.Checks,
                    triggerEvent: newEntityState,
                    eventTimeUtc: utcNow,
                    requestedBy: currentUserId);

                response.Status = ResponseStatus.Success;
                response.Message = "Visitor Management updated successfully.";
                // On success the caller receives only the updated record's id.
                response.Data = new ResIdDto<int>(visitorId);
            }
            catch (Exception ex)
            {
                // The rollback runs only while a transaction is still open and uncommitted.
                transaction?.Rollback();
                LogError(ex, null, nameof(UpdateVisitorManagementByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Closing only when open covers early returns that happen before `_conn.Open()`
                // was called.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Loads one record and attaches all its associated module records, not only primary ones.
        /// </summary>
        public async Task<BaseResponse> GetVisitorManagementByIdAsync(int orgId, int visitorId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var visitor = await _visitorManagementRepo
                    .GetByIdAsync(orgId, visitorId).ConfigureAwait(false);

                // A missing record is reported as Fail with a message rather than as an Error.
                if (visitor == null)
                {
                    response.Message = "Visitor Management not found by given ID";
                    return response;
                }

                int vmModuleId = new TaltetorRepo(_conn)
                    .GetMimetoModuleIdByModuleName("Visitor Management");
                var associationMap = await API.Helpers.ModuleAssociationHelper
                    .GetAssociatedRecordsForListAsync(
                        _connectionString, orgId, vmModuleId,
                        new List<int> { visitor.Id }, primaryOnly: false)
                    .ConfigureAwait(false);
                // A record with no associations gets an empty list, so AssociatedModules is never
                // null on success.
                visitor.AssociatedModules = associationMap.ContainsKey(visitor.Id)
                    ? associationMap[visitor.Id]
                    : new List<DAL.Models.AssociatedModuleRecordDto>();

                response.Status = ResponseStatus.Success;
                response.Data = visitor;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetVisitorManagementByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Narrows the filter to what the current user may see, runs the query, then attaches
        /// associations to each returned record.
        /// </summary>
        public async Task<BaseResponse> GetVisitorManagementListAsync(int orgId, VisitorManagementFilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter is replaced with a default one, so the defaulting below always has
                // an object to fill.
                filter = filter ?? new VisitorManagementFilterParamDto();
                // When no site ids are given, the query is limited to the sites this user can
                // access rather than left unrestricted.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn)
                        .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Visitor Management");
                // Requested category ids are passed through an access check for this user and
                // module before querying.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                    _connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds, true);

                if (filter.ShowPendingWithMe)
                {
                    int userId = _currentUserDetails.CurentUserId;
                    var pendingIds = _visitorManagementRepo.GetPendingWithMeVisitorManagementIds(orgId, moduleId, userId);
                    // When nothing is pending with the user, the filter holds the single id -1
                    // instead of an empty list, so the filter stays non-empty.
                    filter.PendingWithMeIds = pendingIds.Any() ? pendingIds : new List<int> { -1 };
                }

                var result = await _visitorManagementRepo
                    .GetAllAsync(orgId, filter).ConfigureAwait(false);

                // The list may be null when the result is null, and it is passed as is to the
                // association step.
                await AttachAssociatedModulesToListAsync(orgId, moduleId, result?.VisitorManagementList).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetVisitorManagementListAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Soft-deletes the visitor row and then its checks rows, both in one transaction.
        /// </summary>
        public async Task<BaseResponse> DeleteVisitorManagementByIdAsync(int orgId, int visitorId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                _conn.Open();
                transaction = _conn.BeginTransaction();

                int currentUserId = _currentUserDetails.CurentUserId;

                bool deleted = await _visitorManagementRepo
                    .SoftDeleteByIdAsync(orgId, visitorId, currentUserId, transaction)
                    .ConfigureAwait(false);

                // A false result from the row soft delete is treated as not found, and the
                // transaction is rolled back.
                if (!deleted)
                {
                    transaction.Rollback();
                    response.Message = "Visitor Management not found by given ID";
                    return response;
                }

                // The checks soft delete's result is not inspected, so a visitor without a checks
                // row still deletes successfully.
                await _visitorManagementRepo
                    .SoftDeleteChecksByVisitorIdAsync(visitorId, currentUserId, transaction)
                    .ConfigureAwait(false);

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Visitor Management deleted successfully.";
            }
            catch (Exception ex)
            {
                // Rolls back only when BeginTransaction was reached.
                transaction?.Rollback();
                LogError(ex, null, nameof(DeleteVisitorManagementByIdAsync));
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
    }
}

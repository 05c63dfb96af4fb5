/*
 * Creates a visitor management record for an organisation and then announces it to other services.
 * The request is validated, an initial workflow state is resolved from the category and the
 * caller's roles, and any existing user with the visitor's phone number is linked unless that user
 * already has an open visit. The record, its checks, its audit entry and its module associations
 * are written in one transaction on the shared `_conn`. Only after the commit are the trigger
 * event, the workflow notifications and the timer event published.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class VisitorManagementBll : BaseBLL
    {
        /// <summary>
        /// Returns a BaseResponse whose Data holds the new record id on success. Validation
        /// failures return early with only a message, so check Status before reading Data.
        /// </summary>
        public async Task<BaseResponse> CreateVisitorManagementAsync(int orgId, CreateVisitorManagementRequestDto request)
        {
            // Starts as Fail, so every early return keeps Fail unless it sets Error itself, as the
            // workflow-state, active-visit and exception paths do.
            var response = new BaseResponse(ResponseStatus.Fail);
            int visitorId = 0;

            // A null request is rejected before any repository call.
            if (request == null)
            {
                response.Message = "Invalid request payload. Missing required fields.";
                return response;
            }


            // Visitor management module id
            var taltetorRepo = new TaltetorRepo(_conn);
            // This module id is used throughout: in both validations, workflow initialisation, the
            // audit record, association sync, the trigger event and every notification DTO.
            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Visitor Management");

            // VALIDATE
            string error = await ValidateInputAsync(orgId, request.SiteId, request.CategoryId, moduleId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(error)) { response.Message = error; return response; }

            // Runs after the general input check, and unlike that check it also looks at the
            // submitted Checks.
            string validationError = await ValidateVisitorUserCreationPrerequisitesAsync(orgId, request.SiteId, request.CategoryId, moduleId, request.Checks).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(validationError)) { response.Message = validationError; return response; }

            // The start trigger is required because workflow initialisation looks up the first
            // state by this trigger name.
            if (string.IsNullOrWhiteSpace(request.StartTrigger))
            {
                response.Message = "Start trigger for record is not found.";
                return response;
            }

            // INITIALIZE WORKFLOW STATE
            var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
            // Roles without a MimetoRoleId are dropped. The list can be empty, which changes what
            // is picked as the creator's role further down.
            var roleIds = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                .Where(x => x.MimetoRoleId.HasValue)
                .Select(x => x.MimetoRoleId.Value)
                .ToList();
            var stateHandler = new EntityStateWorkflowHandler();
            var workflowResult = await stateHandler.InitializeWorkflowStateAsync(orgId, moduleId, new InitializeWorkflowStateRequestDto
            {
                Dimensions = workflowDimensions,
                StartTriggerName = request.StartTrigger,
                User = new UserContextDto
                {
                    UserId = _currentUserDetails.CurentUserId,
                    Roles = roleIds
                }
            }).ConfigureAwait(false);

            // A failed initialisation returns the handler's own message with status Fail.
            if (!workflowResult.IsSuccess) { response.Message = workflowResult.ErrorMessage; return response; }
            // A successful result with no state type is reported as Error. The value is read with
            // .Value below, so this guard is what keeps that call from throwing.
            if (workflowResult.StateTypeId == null) { response.Status = ResponseStatus.Error; response.Message = "Unable to find any valid initial workflow state for the given organisation and module"; return response; }

            int userId = _currentUserDetails.CurentUserId;
            var now = DateTime.UtcNow;

            // GENERATE UID
            string uid = await GenerateVisitorUidAsync(orgId, request.SiteId).ConfigureAwait(false);

            // EXTRACT DATA FROM CHECKS
            var extractedData = ExtractVisitorDataFromChecks(request.Checks);

            // Stays null unless an existing user is matched by phone and has no open visit.
            int? visitorUserId = null;
            // Both phone and country code are required, because a mobile number is only looked up
            // together with a country id.
            if (!string.IsNullOrWhiteSpace(extractedData.Phone) && !string.IsNullOrWhiteSpace(extractedData.CountryCode))
            {
                var usersRepoVal = new UsersRepo(_conn);
                int countryId = usersRepoVal.GetCountryIdByCountryCode(extractedData.CountryCode);
                // A country id of zero or less is treated as not found, and the visitor is then
                // created without a linked user.
                if (countryId > 0)
                {
                    var matchedUser = usersRepoVal.GetUserIDByMobileNumber(extractedData.Phone, countryId);
                    if (matchedUser != null && matchedUser.Id > 0)
                    {
                        var activeStates = await _visitorManagementRepo.GetVisitorStatesForUserAsync(orgId, matchedUser.Id.Value).ConfigureAwait(false);
                        // Every state other than "Check Out" and "Rejected" counts as open. For
                        // example, ["Check Out", "Approved"] blocks creation because "Approved" is
                        // open, while an empty list allows it.
                        bool hasActiveVisit = activeStates.Any(state => state != "Check Out" && state != "Rejected");
                        if (hasActiveVisit)
                        {
                            response.Status = ResponseStatus.Error;
                            response.Message = $"A visitor with mobile number {extractedData.Phone} already has an active visit in progress in this organisation.";
                            return response;
                        }
                        visitorUserId = matchedUser.Id.Value;
                    }
                }
            }

            // The record starts in the workflow's initial state. CreatedOn and ModifiedOn share
            // the same `now`, so both timestamps are equal on creation.
            var visitorManagement = new VisitorManagementDbo
            {
                Uid = uid,
                OrganisationId = orgId,
                SiteId = request.SiteId,
                CategoryId = request.CategoryId,
                VisitorState = workflowResult.StateName,
                VisitorStateTypeId = workflowResult.StateTypeId.Value,
                CreatedOn = now,
                ModifiedOn = now,
                CreatedBy = userId,
                ModifiedBy = userId,
                Status = RecordStatus.Active,
                PersonToVisitUserId = extractedData.PersonToVisitUserId,
                VisitorUserId = visitorUserId
            };

            // The display name and photo from this call go into both the transition history and
            // the audit log. The `?.` reads mean a missing user leaves those fields null.
            var userDetails = await new UsersRepo(_connectionString).GetUserDetailsAsync(userId, orgId);

            // The first of the caller's roles is recorded. With no roles the value is null.
            int? createdByUserMimetoRoleId = roleIds.Count > 0 ? roleIds.First() : (int?)null;
            var extractedLocation = GeoHelper.ExtractLocationFromChecks(request.Checks);
            var transitionHistory = new AuditLogTransitionHistoryDbo
            {
                StateName = workflowResult.StateName,
                WorkflowStateId = null,
                StateTypeId = workflowResult.StateTypeId,
                Trigger = "Create",
                UserId = userId,
                UserName = userDetails?.DisplayName,
                UserMimetoRoleId = createdByUserMimetoRoleId,
                TransitionedAt = DateTime.UtcNow,
                CreatedByPicture = userDetails?.Photo,
                Location = extractedLocation
            };

            // The connection is opened only here and is closed in the finally block, so every
            // return inside the try releases it.
            _conn.Open();
            var trans = _conn.BeginTransaction();

            try
            {
                // The record is inserted first because its id becomes the foreign key for the
                // checks, the audit entry and the associations.
                visitorId = await _visitorManagementRepo.InsertAsync(visitorManagement, trans).ConfigureAwait(false);

                // A non-positive id counts as failure. Rolling back here stops the later inserts
                // from being written against a bad id.
                if (visitorId <= 0)
                {
                    trans.Rollback();
                    response.Message = "Visitor Management creation failed";
                    return response;
                }

                // A null Checks yields a null string, and it is stored that way.
                string checksJson = request.Checks?.ToString(Formatting.None);

                // TransitionHistory is saved as a JSON array holding one entry, so later
                // transitions can be added to the same list.
                var visitorManagementChecks = new VisitorManagementChecksDbo
                {
                    VisitorManagementId = visitorId,
                    OrganisationId = orgId,
                    Checks = checksJson,
                    CreatedOn = now,
                    ModifiedOn = now,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    Status = RecordStatus.Active,
                    TransitionHistory = JsonConvert.SerializeObject(new List<AuditLogTransitionHistoryDbo> { transitionHistory })
                };

                // The checks insert joins the transaction.
                await _visitorManagementRepo.InsertChecksAsync(visitorManagementChecks, trans).ConfigureAwait(false);

                // This repository is built on the shared connection and is given no transaction
                // argument.
                var auditLog = new AuditLogHistoryRepo(_conn);
                await auditLog.InsertAuditLogRecordAsync(new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = visitorId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogVisitorManagementDbo
                    {
                        Checks = request.Checks,
                        State = workflowResult.StateName
                    },
                    CreatedBy = userId,
                    CreatedByName = userDetails?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                }).ConfigureAwait(false);

                // Associations are synced inside the transaction with isUpdate false. A false
                // result undoes the record, its checks and everything else written through the
                // transaction.
                bool isAssociationValid = await ModuleAssociationHelper.SyncAssociationsAsync(
                   conn: _conn,
                   transaction: trans,
                   orgId: orgId,
                   sourceModuleId: moduleId,
                   sourceRecordId: visitorId,
                   categoryId: request.CategoryId,
                   sectionsJson: request.Checks,
                   currentUserId: userId,
                   isUpdate: false
                ).ConfigureAwait(false);

                if (!isAssociationValid)
                {
                    trans.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Everything below runs only after the data is durable, so consumers of the events
                // can read the record.
                trans.Commit();
                // Clearing the variable makes the catch block's `trans?.Rollback()` skip any
                // failure that happens during publishing.
                trans = null;

                // PUBLISH MODULE TRIGGER EVENT TO NSQ
                ModuleTriggerHelper.PublishTriggerEvent(new ModuleTriggerEventDto
                {
                    OrgId                 = orgId,
                    SourceModuleId        = moduleId,
                    SourceRecordId        = visitorId,
                    TriggerEvent          = "record_created",
                    PreviousStateTypeId   = null,   // create — previous record unavailable
                    NewStateTypeId        = workflowResult.StateTypeId,
                    CurrentUserId         = userId,
                    SourceModuleTypeId    = request.CategoryId,
                    SourceChecksJson      = VisitorManagementBll.NormalizeTableSectionsForRead(request.Checks)?.ToString(Formatting.None),
                    SourceDbColumns       = ModuleTriggerHelper.ExtractDbColumns(visitorManagement),
                    CallbackUrl           = !string.IsNullOrEmpty(_apiBaseUrl)
                        ? $"{_apiBaseUrl}/Organisations/{orgId}/VisitorManagement/TriggerCallback"
                        : null
                });
                
                // ─────────────────────────────────────────────────────────
                // ADD NOTIFICATION TO NSQ (BASED ON WORKFLOW) ↓
                // ─────────────────────────────────────────────────────────

                var createActorContext = request.ActorContext;

                // These base parameters are shared by all notifications for this record.
                var createContextParams = new Dictionary<string, string>
                {
                    { "visitorManagementId", visitorId.ToString() },
                    { "orgId",    orgId.ToString()     },
                    { "viewLink", GenerateVisitorManagementLink(orgId, visitorId) }
                };
                // The footer is fetched for each create, even when no notification is sent in the
                // end.
                var emailFooter = await GetEmailFooterAsync(orgId).ConfigureAwait(false);

                // Add would throw on a duplicate key, but "emailFooter" is not one of the three
                // keys added above.
                createContextParams.Add("emailFooter", emailFooter);

                // The visitor name is included only when one was extracted from the checks.
                if (!string.IsNullOrWhiteSpace(extractedData.Name))
                    createContextParams["visitorName"] = extractedData.Name;

                var notificationDtos = new List<NotificationOrchestratorRequestDto>();
                // Only notifications configured on the initial workflow state are sent, and
                // nothing else is added to this list.
                if (workflowResult.Notifications != null && workflowResult.Notifications.Any())
                {
                    // Each DTO gets its own copy of the parameter dictionary. Entries added to
                    // createContextParams after this point do not reach the DTOs unless they are
                    // written into each DTO's copy.
                    notificationDtos.AddRange(workflowResult.Notifications.Select(n =>
                        new NotificationOrchestratorRequestDto
                        {
                            TemplateId             = n.TemplateId,
                            TargetType             = n.TargetType,
                            RecipientScopePolicy   = n.RecipientScopePolicy,
                            EntityType             = "visitor",
                            EventType              = "Create",
                            ModuleId               = moduleId,
                            NotifyUserId           = EntityStateWorkflowHandler.ResolveNotifyUserId(n, userId, null),
                            NotifyRoleId           = n.NotifyRoleId,
                            NotifyDynamicActor     = n.DynamicActorKey,
                            ActorContext           = createActorContext,
                            EntityContext          = new EntityContextDto { Parameters = new Dictionary<string, string>(createContextParams) }
                        }));
                }

                if (notificationDtos.Any())
                {
                    // Receives both the DTOs and the shared dictionary, because the DTOs no longer
                    // reference that dictionary.
                    await AddPdfLinkToContextAsync(orgId, visitorId, notificationDtos, createContextParams).ConfigureAwait(false);
                    // The topic is read from app settings on every call. A missing key yields
                    // null, and the helper receives that null.
                    string topic = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                    LogInfo(
                        $"[VM-Notify] Orchestrator | visitorId={visitorId} orgId={orgId} " +
                        $"count={notificationDtos.Count} topic={topic} " +
                        $"actorContext={JsonConvert.SerializeObject(createActorContext)}",
                        null, nameof(CreateVisitorManagementAsync));
                    // One publish carries every notification DTO for this record.
                    NsqHelper.AddToNSQ(notificationDtos, topic);
                }
                else
                {
                    // Logs the state and the configured notification count so a skipped send can
                    // be traced.
                    LogInfo(
                        $"[VM-Notify] Orchestrator skipped | visitorId={visitorId} orgId={orgId} " +
                        $"state={workflowResult.StateName} " +
                        $"stateRouterNotifications={workflowResult.Notifications?.Count ?? 0}",
                        null, nameof(CreateVisitorManagementAsync));
                }

                // ─────────────────────────────────────────────────────────
                // ADD NOTIFICATION TO NSQ (BASED ON WORKFLOW) ↑
                // ─────────────────────────────────────────────────────────

                PublishVisitorManagementTimerEvent(
                    moduleId,
                    orgId,
                    visitorId,
                    uid,
                    workflowResult.StateName,
                    workflowResult.StateTypeId,
                    request.CategoryId,
                    request.SiteId,
                    request.Checks,
                    workflowResult.StateName,
                    now,
                    userId);

                // Success is set only after all post-commit publishing returns. If any of those
                // steps throws, the catch reports Error even though the record is already
                // committed.
                response.Status = ResponseStatus.Success;
                response.Message = "Visitor Management created successfully.";
                response.Data = new ResIdDto<int>(visitorId);

            }
            catch (Exception ex)
            {
                // An exception before the commit rolls the transaction back; after the commit there
                // is nothing to roll back. Either way a generic Error message; details go only to the log.
                trans?.Rollback();
                // The full exception is logged, while the caller sees only the generic message.
                LogError(ex, null, nameof(CreateVisitorManagementAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // The state check avoids closing a connection that is not open.
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            // Reached on success and after a caught exception. Returns inside the try leave
            // earlier, but they still pass through the finally block.
            return response;
        }
    }
}

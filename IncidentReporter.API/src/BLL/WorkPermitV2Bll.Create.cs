/*
 * Creates a work permit record and its related rows in one MySQL transaction. It validates the
 * request, asks EntityStateWorkflowHandler for the initial workflow state from the start trigger,
 * categories and the user's roles, then derives dates, short codes and a generated UID. Inside the
 * transaction it inserts the permit, its job types, its checks JSON and an audit log entry, and
 * syncs module associations before committing. Notifications and a timer event are published only
 * after the commit. Early exits return the response with a message, and the finally block closes
 * the connection whichever path is taken.
 */
using MySql.Data.MySqlClient;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Data.SqlClient;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitV2Bll : BaseBLL
    {
        /// <summary>
        /// On success returns Status Success with Data holding an anonymous object whose single
        /// property is workPermitId; every other outcome carries only a message.
        /// </summary>
        public async Task<BaseResponse> CreateWorkPermitV2Async(CreateWorkPermitV2RequestDto request, int orgId)
        {
            // Starting at Fail means each early return that sets only Message reports failure;
            // paths that need a stronger signal set Status to Error explicitly.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so the catch block can reach it; it stays null until
            // BeginTransaction, so an exception thrown before the transaction opens has nothing to
            // roll back.
            MySqlTransaction tran = null;
            // Read before the first ConfigureAwait(false) await, because HttpContext.Current can
            // be null on the continuation thread afterwards; the null-conditional chain yields
            // null when there is no context or no referrer.
            string referer = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The module id is looked up by name, and this single value is reused for
                // validation, workflow, short-code lookup, audit log, associations and event
                // publishing.
                int moduleId = new IncidentReporter.DAL.Repositories.TaltetorRepo(this._conn).GetMimetoModuleIdByModuleName("Work Permit V2");

                var validationResult = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationResult))
                {
                    response.Message = validationResult;
                    return response;
                }

                // The start trigger is the name InitializeWorkflowStateAsync receives to choose
                // the initial state, so a record cannot be created without it.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // The out list gathers notifications for recipients described inside the checks; a
                // non-empty returned string is a validation message, and the list is published
                // only after the commit.
                var nonTelmevoUserValidationResult = TakeNonTelmevoUserNotifications(request.Checks, orgId, out var nonTelmevoUserNotifications);
                if (!string.IsNullOrWhiteSpace(nonTelmevoUserValidationResult))
                {
                    response.Message = nonTelmevoUserValidationResult;
                    return response;
                }

                // Dimensions are built from the raw CategoryIds, whereas the job types further
                // down use a filtered and de-duplicated list.
                var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryIds);

                var userMimetoDbo = new UsersRepo(this._conn).GetUserMimetoRoleByUserIdOrgId(this._currentUserDetails.CurentUserId, orgId);
                // Role rows with no MimetoRoleId are dropped, so the list can be empty; its first
                // element later becomes the role in the transition history.
                var mimetoRoleIds = userMimetoDbo.Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                var entityStateWorkflowHandler = new EntityStateWorkflowHandler();
                var workflowState = await entityStateWorkflowHandler.InitializeWorkflowStateAsync
                    (
                        orgId,
                        moduleId,
                        new InitializeWorkflowStateRequestDto
                        {
                            Dimensions = workflowDimensions,
                            StartTriggerName = request.StartTrigger,
                            User = new UserContextDto
                            {
                                UserId = this._currentUserDetails.CurentUserId,
                                Roles = mimetoRoleIds
                            }
                        }
                    ).ConfigureAwait(false);

                if (!workflowState.IsSuccess)
                {
                    response.Message = workflowState.ErrorMessage;
                    return response;
                }

                var workflowStateName = workflowState.StateName;
                var workflowStateTypeId = workflowState.StateTypeId;

                // A successful workflow call can still return no state type; that case is reported
                // as Error rather than Fail because no record can be stored without
                // WorkPermitStateTypeId.
                if (!workflowStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                int currentUserId = this._currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                var jobTypeIds = request.CategoryIds.Where(x => x > 0).Distinct().ToList();

                var timezone = new OrganisationRepo(this._conn).GetTimeZoneByOrgId(orgId);

                // Dates found in the checks are read using the organisation's time zone; a missing
                // start or end falls back to the current UTC time, taken by separate
                // DateTime.UtcNow calls rather than from utcNow.
                var extractedDates = ExtractDatesFromChecks(request.Checks, timezone);
                DateTime startDate = extractedDates.StartDate ?? DateTime.UtcNow;
                DateTime endDate = extractedDates.EndDate ?? DateTime.UtcNow;
                int firstCategoryId = jobTypeIds.FirstOrDefault();
                // When every category id was filtered out, firstCategoryId is 0, the association
                // sync receives null, and the short-code lookup is still called with 0.
                int? firstCategoryIdOrDefault = firstCategoryId > 0 ? firstCategoryId : (int?)null;
                var categoryShortCodeByIdAsync = await this._workPermitV2Repo.GetWorkPermitCategoryShortCodeByIdAsync(orgId, firstCategoryId, moduleId).ConfigureAwait(false);
                string workPermitTypeShortCode = categoryShortCodeByIdAsync;

                // An empty short code stops creation here, before the UID is generated, because
                // the category short code is one part of that UID.
                if (string.IsNullOrEmpty(workPermitTypeShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Work Permit Category Not found or has no short code";
                    return response;
                }

                // The organisation row supplies its short code for the UID and is passed again to
                // both post-commit notification publishers.
                var organisationDbo = await new OrganisationRepo(this._conn).GetOrgById(orgId).ConfigureAwait(false);
                // The location can be null, in which case both the site short code and the
                // location name sent with the timer event are null.
                var location = new IncidentsRepo(this._conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
                var shortCodes = new WorkPermitShortCodesDTO()
                {
                    OrganisationShortCode = organisationDbo.OrganisationShortCode,
                    SiteShortCode = location?.SiteShortCode,
                    WorkPermitTypeShortCode = workPermitTypeShortCode
                };

                // The UID is built from the organisation, site and category short codes and is
                // generated before the transaction opens.
                var generateWorkPermitUidAsync = await this.GenerateWorkPermitUidAsync(orgId, shortCodes).ConfigureAwait(false);
                string uid = generateWorkPermitUidAsync;

                var workPermit = new WorkPermitV2Dbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    DueDate = request.DueDate,
                    StartDate = startDate,
                    EndDate = endDate,
                    WorkPermitState = workflowStateName,
                    WorkPermitStateTypeId = workflowStateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };
                
                // The connection is opened here so the transaction below covers every write that
                // takes tran, from the permit insert through the association sync.
                this._conn.Open();
                tran = this._conn.BeginTransaction();

                // ----------- Step 1)----------- Create Work Permit Record
                int workPermitId = await this._workPermitV2Repo.InsertWorkPermitV2Async(workPermit, tran).ConfigureAwait(false);
                // A non-positive id counts as a failed insert; the rollback happens before
                // returning, and finally then closes the connection.
                if (workPermitId <= 0)
                {
                    tran.Rollback();
                    response.Message = "Failed to create work permit v2.";
                    return response;
                }

                // ----------- Step 2)----------- Load user details for audit log
                var userOrgInfo = await new UsersRepo(this._connectionString).GetUserDetailsAsync(this._currentUserDetails.CurentUserId, orgId);

                // ----------- Step 3)----------- Prepare transition history data
                int? firstRole = mimetoRoleIds.Count > 0 ? mimetoRoleIds.First() : (int?)null;
                // The geographic location is pulled from the checks so the transition history can
                // record where the record was created.
                var requestLocation = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // The history entry uses the fixed trigger "Create" rather than
                // request.StartTrigger, and leaves WorkflowStateId null.
                var transitionHistoryData = new AuditLogTransitionHistoryDbo
                {
                    StateName = workflowStateName,
                    WorkflowStateId = null,
                    StateTypeId = workflowStateTypeId,
                    Trigger = "Create",
                    UserId = this._currentUserDetails.CurentUserId,
                    UserName = userOrgInfo?.DisplayName,
                    UserMimetoRoleId = firstRole,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = userOrgInfo?.Photo,
                    Location = requestLocation
                };

                // ----------- Step 4)----------- Insert job types
                List<WorkPermitV2JobTypeDbo> workPermitJobTypes = jobTypeIds.Select(categoryId => new WorkPermitV2JobTypeDbo
                {
                    WorkPermitId = workPermitId,
                    CategoryId = categoryId,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                }).ToList();

                await this._workPermitV2Repo.InsertWorkPermitV2JobTypesAsync(workPermitJobTypes, tran).ConfigureAwait(false);

                // ----------- Step 5)----------- Insert checks and update QR
                if (request.Checks != null)
                {
                    // The organisation's subdomain serves as the web URL when the QR code path is
                    // built for the view-record deep link.
                    var SubDomainByOrgIdAsync = await new OrganisationRepo(this._conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                    string webUrl = SubDomainByOrgIdAsync;
                    // Runs before serialisation, so any change it makes to request.Checks is what
                    // gets stored and what the later audit log and events see.
                    new IncidentReporter.API.Helpers.Utils().UpdateQrCodePath(
                            request.Checks,
                            "Work Permit V2",
                            workPermitId,
                            $"/#/work-permit-v2/view-work-permit/{orgId}/{workPermitId}?dlType=viewRecord&orgId={orgId}",
                            webUrl,
                            referer
                    );
                    string checksSerialized = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    // Each action field is copied from the workflow's RecordedAction; when that is
                    // null, all of them become null while user, state and timestamp are still
                    // filled.
                    var actionCheckEntry = new ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = userOrgInfo?.DisplayName,
                        StateName = workflowStateName,
                        DynamicActor = workflowState.RecordedAction?.DynamicActorKey,
                        TimestampUtc = utcNow,
                        ActionType = workflowState.RecordedAction?.ActionType,
                        TransitionId = workflowState.RecordedAction?.TransitionId,
                        Trigger = workflowState.RecordedAction?.Trigger,
                        MatchedRuleId = workflowState.RecordedAction?.MatchedRuleId,
                        StageOrder = workflowState.RecordedAction?.StageOrder,
                        IsFinalizingAction = workflowState.RecordedAction?.IsFinalizingAction,
                        GroupKey = workflowState.RecordedAction?.GroupKey,
                        Comments = workflowState.RecordedAction?.Comments,
                        ActedOn = workflowState.RecordedAction?.ActedOn
                    };

                    // There are no earlier action checks for a new record, so null is passed and
                    // the result holds only this first entry.
                    var actionChecksJson = ActionChecksHelper.AppendAction(
                            existingActionChecksJson: null,
                            requestChecks: request.Checks,
                            actorContext: null,
                            entry: actionCheckEntry
                    );

                    // A separate JSON derived from the same checks is stored alongside them for
                    // use on list pages.
                    var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                    var workPermitChecks = new WorkPermitV2ChecksDbo
                    {
                        WorkPermitId = workPermitId,
                        OrganisationId = orgId,
                        Checks = checksSerialized,
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };

                    await this._workPermitV2Repo.InsertWorkPermitV2ChecksAsync(workPermitChecks, tran).ConfigureAwait(false);
                }

                // OldValue is null because nothing existed before; NewValue carries the checks
                // object and the initial state name, and the transition history travels with the
                // record.
                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = workPermitId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogWorkPermitV2Dbo
                    {
                        Checks = request.Checks,
                        State = workflowStateName
                    },
                    CreatedBy = this._currentUserDetails.CurentUserId,
                    CreatedByName = userOrgInfo?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistoryData
                };
                await new AuditLogHistoryRepo(this._conn).InsertAuditLogRecordAsync(auditLog);

                // ----------- Step 6)----------- Sync module associations before commit
                bool associationsSaved = await ModuleAssociationHelper.SyncAssociationsAsync(
                    this._conn,
                    tran,
                    orgId,
                    moduleId,
                    workPermitId,
                    firstCategoryIdOrDefault,
                    request.Checks,
                    currentUserId,
                    isUpdate: false
                ).ConfigureAwait(false);

                // A false result from the association sync rolls back every row written so far in
                // this transaction, including the permit itself.
                if (!associationsSaved)
                {
                    tran.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // ----------- Step 7)----------- Commit DB Transaction
                tran.Commit();
                tran = null;

                // ----------- Step 8)----------- Post-commit: Notifications & Events
                PublishWorkPermitV2NotificationEvents(
                    workflowState.Notifications,
                    orgId,
                    workPermitId,
                    organisationDbo,
                    request.ActorContext,
                    "create",
                    moduleId
                );

                // These notifications were gathered at validation time and are sent only now,
                // together with the start trigger and checks, so a rolled-back create never
                // announces a permit.
                PublishWorkPermitV2NonTelmevoUserNotifications(
                    nonTelmevoUserNotifications,
                    request.StartTrigger,
                    request.Checks,
                    orgId,
                    workPermitId,
                    organisationDbo,
                    moduleId
                );

                // The id comes back from the insert separately, so it is copied onto the in-memory
                // object before the timer event, which receives the whole object.
                workPermit.Id = workPermitId;
                // The timer event carries the category ids, location name, creation time and
                // creating user, tagged with the action "Created".
                PublishWorkPermitV2TimerEvent(
                    moduleId, 
                    workPermit, 
                    jobTypeIds, 
                    location?.LocationName, 
                    utcNow, 
                    currentUserId,
                    request.Checks, 
                    request.ActorContext,
                    "Created"
                );

                response.Status = ResponseStatus.Success;
                response.Message = "Work permit v2 created successfully.";
                response.Data = new { workPermitId };
            }
            catch (Exception ex)
            {
                // After the commit tran is null, so an exception while publishing events skips
                // the rollback.
                tran?.Rollback();
                // Exception details go only to the log; the caller gets a generic message and an
                // Error status.
                LogError(ex, callerName: "CreateWorkPermitV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Covers early returns, rollbacks and exceptions alike, closing the connection
                // only when it is still open.
                if (this._conn.State == System.Data.ConnectionState.Open)
                {
                    this._conn.Close();
                }
            }

            // Reached after success or after the catch block; the validation and rollback paths
            // return earlier from inside the try.
            return response;
        }
    }
}

/*
 * Renews a work permit by creating a new permit and linking it to an existing parent permit
 * through lifecycle records. The method first runs its checks, each of which can end it early with
 * a failure message: the parent must exist, renewal must be allowed, the input must pass creation
 * validation, a start trigger must be present and notifications must be readable. It then finds
 * the initial workflow state and builds a new UID. Once the connection is open, the permit, job
 * types, checks, association sync, renewal lifecycle row and parent renewed-flag are written under
 * one MySQL transaction, with an audit record written in the same span. Notifications are
 * published only after commit. Exceptions are caught and returned as an Error response, and the
 * connection is closed in all cases.
 */
using System;
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Handlers;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitV2Bll : BaseBLL
    {
        public async Task<BaseResponse> RenewWorkPermitV2Async(CreateWorkPermitV2RequestDto request, int orgId, int parentWorkPermitId)
        {
            // Starting as Fail means every early return that does not set Status reports Fail.
            // Only the missing-state and missing-short-code paths raise it to Error.
            var response = new BaseResponse(ResponseStatus.Fail);
            // This stays null until BeginTransaction is called, so an exception thrown before then
            // skips the rollback in the catch block.
            MySqlTransaction transaction = null;
            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                var oldWorkPermit = await _workPermitV2Repo.GetWorkPermitV2RecordByIdAsync(orgId, parentWorkPermitId).ConfigureAwait(false);
                if (oldWorkPermit == null)
                {
                    response.Message = "Work permit not found for given id";
                    return response;
                }

                // The module id is looked up by its module name. The same id is then used for
                // validation, the workflow, category short codes, the audit log, associations and
                // the lifecycle rows.
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Work Permit V2");

                // Eligibility is judged from the parent's current workflow state type. The
                // returned Lifecycle is reused later to work out the root id and the renewal
                // count.
                var renewalValidation = await new ModuleLifecycleBll(_conn)
                    .ValidateRenewalAsync(orgId, moduleId, parentWorkPermitId, oldWorkPermit.WorkPermitStateTypeId)
                    .ConfigureAwait(false);

                if (!renewalValidation.CanRenew)
                {
                    response.Message = renewalValidation.Message;
                    return response;
                }

                // The renewal payload goes through the same input validation used when a permit is
                // created.
                var errorMessage = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    response.Message = errorMessage;
                    return response;
                }

                // The start trigger is required because it names the trigger used to enter the
                // initial workflow state. It is also passed to notification publishing.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // The userNotificationItem produced here is held until after commit and is only
                // published if the whole transaction succeeds.
                var errorMessageFromUserNotificationHandling = TakeNonTelmevoUserNotifications(request.Checks, orgId, out var userNotificationItem);
                if (!string.IsNullOrWhiteSpace(errorMessageFromUserNotificationHandling))
                {
                    response.Message = errorMessageFromUserNotificationHandling;
                    return response;
                }

                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryIds);
                var currentUserId = _currentUserDetails.CurentUserId;
                // Role assignments without an MimetoRoleId are dropped. The first remaining role is
                // later recorded in the transition history.
                var currentUserRoleIds = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(currentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                var workflowHandler = new EntityStateWorkflowHandler();

                var workflowInitRequest = new InitializeWorkflowStateRequestDto
                {
                    Dimensions = dimensions,
                    StartTriggerName = request.StartTrigger,
                    User = new UserContextDto
                    {
                        UserId = currentUserId,
                        Roles = currentUserRoleIds
                    }
                };

                // The initial state depends on the category-derived dimensions, the start trigger,
                // and the current user and roles. Its RecordedAction feeds the action check entry
                // below.
                var initialStateResult = await workflowHandler.InitializeWorkflowStateAsync(orgId, moduleId, workflowInitRequest).ConfigureAwait(false);

                if (!initialStateResult.IsSuccess)
                {
                    response.Message = initialStateResult.ErrorMessage;
                    return response;
                }

                // A successful result that carries no state type is still treated as an error,
                // because the permit row needs a non-null WorkPermitStateTypeId.
                if (initialStateResult.StateTypeId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                var utcNow = DateTime.UtcNow;
                // Non-positive and duplicate category ids are removed, and the first remaining id
                // counts as primary. For example, [0, 5, 3, 5] becomes [5, 3], so the primary id
                // is 5. With no positive ids the primary becomes 0 and categoryId becomes null.
                var categoryIds = request.CategoryIds.Where(x => x > 0).Distinct().ToList();
                var primaryCategoryId = categoryIds.FirstOrDefault();
                int? categoryId = primaryCategoryId > 0 ? primaryCategoryId : (int?)null;

                // The primary category's short code is required because it becomes part of the
                // UID. An empty or null code stops the renewal with an Error.
                var workPermitCategoryShortCode = await _workPermitV2Repo.GetWorkPermitCategoryShortCodeByIdAsync(orgId, primaryCategoryId, moduleId).ConfigureAwait(false);
                if (string.IsNullOrEmpty(workPermitCategoryShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Work Permit Category Not found or has no short code";
                    return response;
                }

                // The organisation supplies the short code for the UID and is later passed to
                // notification publishing. If it is null, the dereference below throws, and the
                // catch reports that as an Error.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                // The site location is optional here, so a missing location leaves SiteShortCode
                // null in the UID inputs.
                var locationDbo = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);

                var workPermitShortCodesDto = new WorkPermitShortCodesDTO
                {
                    OrganisationShortCode = organisation.OrganisationShortCode,
                    SiteShortCode = locationDbo?.SiteShortCode,
                    WorkPermitTypeShortCode = workPermitCategoryShortCode
                };

                // The UID is generated before the transaction starts, from the organisation, site
                // and category short codes.
                var uid = await GenerateWorkPermitUidAsync(orgId, workPermitShortCodesDto).ConfigureAwait(false);
                var timeZoneId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // Start and end dates are read from the checks using the organisation's time zone.
                // When either is missing, it falls back to the current UTC time.
                var extractedDates = ExtractDatesFromChecks(request.Checks, timeZoneId);
                var workPermit = new WorkPermitV2Dbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    DueDate = request.DueDate,
                    StartDate = extractedDates.StartDate ?? DateTime.UtcNow,
                    EndDate = extractedDates.EndDate ?? DateTime.UtcNow,
                    WorkPermitState = initialStateResult.StateName,
                    WorkPermitStateTypeId = initialStateResult.StateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // The connection is opened just before the transaction starts. The finally block
                // closes it if it is still open.
                _conn.Open();

                transaction = _conn.BeginTransaction();

                //Create a new work permit
                int workPermitId = await _workPermitV2Repo.InsertWorkPermitV2Async(workPermit, transaction).ConfigureAwait(false);

                // A non-positive id is treated as a failed insert, and the transaction is rolled
                // back before anything else is written.
                if (workPermitId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create work permit v2.";
                    return response;
                }

                var userDBO = await new UsersRepo(_connectionString).GetUserDetailsAsync(currentUserId, orgId).ConfigureAwait(false);
                // Only the first of the user's role ids is recorded in the transition history, or
                // null if the user has no roles.
                var roleId = currentUserRoleIds.Count > 0 ? currentUserRoleIds.First() : (int?)null;
                // The history entry records the renewal as a "Create" transition into the initial
                // state, with no workflow state id attached.
                var auditLogTransitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = initialStateResult.StateName,
                    WorkflowStateId = null, 
                    StateTypeId = initialStateResult.StateTypeId,
                    Trigger = "Create",
                    UserId = currentUserId,
                    UserName = userDBO?.DisplayName,
                    UserMimetoRoleId = roleId,
                    TransitionedAt = utcNow,
                    CreatedByPicture = userDBO?.Photo
                };

                // One job-type row is written for each distinct positive category id, so a request
                // with no positive ids inserts an empty list.
                var jobTypes = categoryIds.Select(id => new WorkPermitV2JobTypeDbo
                {
                    WorkPermitId = workPermitId,
                    OrganisationId = orgId,
                    CategoryId = id,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                }).ToList();

                await _workPermitV2Repo.InsertWorkPermitV2JobTypesAsync(jobTypes, transaction).ConfigureAwait(false);

                // Checks rows are only written when the request carries checks. Otherwise the
                // permit has no checks record.
                if (request.Checks != null)
                {
                    // The checks are stored as compact JSON with no indentation.
                    string checksJson = request.Checks.ToString(Newtonsoft.Json.Formatting.None);

                    var actionEntry = new ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = userDBO?.DisplayName,
                        StateName = initialStateResult.StateName,
                        DynamicActor = initialStateResult.RecordedAction?.DynamicActorKey,
                        TimestampUtc = utcNow,
                        ActionType = initialStateResult.RecordedAction?.ActionType,
                        TransitionId = initialStateResult.RecordedAction?.TransitionId,
                        Trigger = initialStateResult.RecordedAction?.Trigger,
                        MatchedRuleId = initialStateResult.RecordedAction?.MatchedRuleId,
                        StageOrder = initialStateResult.RecordedAction?.StageOrder,
                        IsFinalizingAction = initialStateResult.RecordedAction?.IsFinalizingAction,
                        GroupKey = initialStateResult.RecordedAction?.GroupKey,
                        Comments = initialStateResult.RecordedAction?.Comments,
                        ActedOn = initialStateResult.RecordedAction?.ActedOn
                    };
                    // Null is passed in place of any earlier action data because the permit is
                    // new, so the initial-state entry seeds the action checks.
                    string actionChecksJson = ActionChecksHelper.AppendAction(null, request.Checks, null, actionEntry);

                    // A separate list-page projection of the checks is stored next to the full
                    // JSON.
                    string listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);
                    var checksObj = new WorkPermitV2ChecksDbo
                    {
                        WorkPermitId = workPermitId,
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

                    await _workPermitV2Repo.InsertWorkPermitV2ChecksAsync(checksObj, transaction).ConfigureAwait(false);
                }

                // OldValue is null because the audit record describes a newly created entity.
                var auditDbo = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = workPermitId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogWorkPermitV2Dbo
                    {
                        Checks = request.Checks,
                        State = initialStateResult.StateName
                    },
                    CreatedBy = currentUserId,
                    CreatedByName = userDBO?.DisplayName,
                    CreatedOn = utcNow,
                    TransitionHistoryData = auditLogTransitionHistory
                };

                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditDbo).ConfigureAwait(false);

                // Associations are synced in create mode on the open transaction. A false result
                // rolls back the permit, job types and checks written so far.
                bool moduleAssociationSyncResult = await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, workPermitId, categoryId, request.Checks, currentUserId, isUpdate: false).ConfigureAwait(false);

                if (!moduleAssociationSyncResult)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // A parent that has no root of its own becomes the root of the chain. For example,
                // renewing an original permit whose RenewalCount is 0 gives root = parent id and
                // count 1, and renewing that child next gives count 2 with the same root.
                var rootEntityId = renewalValidation.Lifecycle.RootEntityId ?? parentWorkPermitId;
                var renewalCount = renewalValidation.Lifecycle.RenewalCount + 1;

                var lifecycleRepo = new ModuleEntityLifecycleRepo(_conn);

                // The new permit's lifecycle row starts as not renewed with no successor, so the
                // new permit can later be renewed in turn.
                await lifecycleRepo.InsertRenewalLifecycleAsync(new ModuleEntityLifecycleDbo
                {
                    OrganisationId = orgId,
                    ModuleId = moduleId,
                    EntityId = workPermitId,
                    ParentEntityId = parentWorkPermitId,
                    RootEntityId = rootEntityId,
                    RenewalCount = renewalCount,
                    IsRenewed = false,
                    RenewedEntityId = null,
                    ClosedOn = null,
                    RenewalDeadline = null,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                }, transaction).ConfigureAwait(false);

                // The parent is marked as renewed by this new permit. Zero updated rows is taken
                // to mean it was already renewed, and the whole new permit is discarded.
                var rowsUpdated = await lifecycleRepo.MarkRenewedAsync(orgId, moduleId, parentWorkPermitId, workPermitId, currentUserId, transaction).ConfigureAwait(false);

                if (rowsUpdated <= 0)
                {
                    transaction.Rollback();
                    response.Message = "This work permit has already been renewed.";
                    return response;
                }

                transaction.Commit();
                // Clearing the reference stops the catch block from trying to roll back a
                // committed transaction if the notification step throws.
                transaction = null;

                // Notifications go out only after commit, so a rolled-back renewal sends none.
                PublishWorkPermitV2NonTelmevoUserNotifications(userNotificationItem, request.StartTrigger, request.Checks, orgId, workPermitId, organisation, moduleId);

                response.Status = ResponseStatus.Success;
                response.Message = "Work permit v2 renewed successfully.";
                // The response carries the new permit id together with the chain details that were
                // written to the lifecycle row.
                response.Data = new
                {
                    NewWorkPermitId = workPermitId,
                    ParentWorkPermitId = parentWorkPermitId,
                    RootWorkPermitId = rootEntityId,
                    RenewalCount = renewalCount
                };
            }
            catch (Exception ex)
            {
                // A rollback happens only when a transaction was started and not yet committed.
                transaction?.Rollback();
                LogError(ex, null, nameof(RenewWorkPermitV2Async));
                response.Status = ResponseStatus.Error;
                // Callers get a generic message, while the exception details go only to the error
                // log.
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Closing only when the connection is open also covers failures that happened
                // before the call to Open.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }
    }
}

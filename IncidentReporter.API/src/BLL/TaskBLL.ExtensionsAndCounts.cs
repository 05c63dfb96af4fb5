/*
 * Serves multi-site task dashboard counts, deletes tasks with follow-on updates to linked PSSR
 * records and parent tasks, recomputes who each task is pending with, and records task extension
 * requests. The methods that return a BaseResponse start it as Fail, set Success once their main
 * work is done, and turn any caught exception into Error with a generic message and a log entry.
 * They rely on the class's shared _repo, _conn and _currentUserDetails members.
 * RequestTaskExtension opens _conn itself so that a counter increment and a status change commit
 * together. The extension record, comment and notification are written after that commit.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class TaskBLL : BaseBLL
    {

        /// <summary>
        /// Normalises the filter and then picks one of three response shapes. If CurrentUserId is
        /// set, it returns that user's counts. If MimetoModuleId is set, it returns one per-site
        /// list per metric. Otherwise it returns per-site counts plus an overall total and a closed
        /// percentage.
        /// </summary>
        public async Task<BaseResponse> GetMultiSiteTaskCounts(int orgId, MultiDashboardTaskCountFilters filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The caller's filter object is changed in place from here on, including SiteIds,
                // both dates and CategoryId. A null filter is replaced first so those writes have
                // a target.
                if (filter == null)
                {
                    filter = new MultiDashboardTaskCountFilters();
                }

                // FindSystemTimeZoneById throws if the stored id is null or unknown on this
                // machine. The catch below turns that into an Error response.
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(
                    new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId));

                // No site list means every site the current user can access.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn)
                        .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                // Must run before any repository call because the dates are rewritten to UTC in
                // place. Running it twice on the same filter would shift them twice.
                ApplyDateFilters(filter, orgTimeZone);

                // A module id overrides any CategoryId list the caller sent with the single System
                // category for that module.
                if (filter.MimetoModuleId.HasValue)
                {
                    var categoryId = await _repo.GetTaskCategoryIdByMimetoModuleId(
                        orgId, filter.MimetoModuleId.Value, "System");
                    filter.CategoryId = new List<int> { categoryId };
                }

                if (filter.CurrentUserId.HasValue)
                {
                    // With a user id, the per-site breakdown is skipped entirely and Data only
                    // wraps the counts under Counts.
                    var userCounts = await _repo.GetDashboardTasksCountsForUser(orgId, filter.CurrentUserId.Value, filter);
                    response.Data = new { Counts = userCounts };
                }
                else
                {
                    // These sites, not the query rows, decide which sites appear in the output and
                    // in what order.
                    var allSites = new IncidentsRepo(_conn)
                        .GetIncidentSitesForOrg(orgId, filter.SiteIds);

                    var rawResults = await _repo.GetTaskDashboardCountsBySite(orgId, filter);

                    // ToDictionary throws if two rows share a SiteId, and site.Id.Value throws if
                    // a site has no id. Either ends in the Error response.
                    var siteDict = rawResults.ToDictionary(x => x.SiteId, x => x);
                    var transformedResults = allSites.Select(site =>
                    {
                        // For example, if sites A, B and C are requested and only A and C have
                        // rows, B is filled in with all four counts set to 0.
                        if (!siteDict.ContainsKey(site.Id.Value))
                        {
                            return new MultiSiteTasksDashboardCountsDTO
                            {
                                SiteId = site.Id.Value,
                                SiteName = site.LocationName,
                                Counts = new TasksDashboardCountsDTO
                                {
                                    TotalActions = 0,
                                    CompletedActions = 0,
                                    OpenActions = 0,
                                    OverdueActions = 0
                                }
                            };
                        }
                        // A row is returned for a site only if allSites lists it, so rows for
                        // other sites are left out of this list.
                        return siteDict[site.Id.Value];
                    }).ToList();

                    if (filter.MimetoModuleId.HasValue)
                    {
                        // Pivots the per-site counts into four lists, one per metric. Each list
                        // holds one SiteValueDTO per site in allSites order.
                        var transformedResult = new MultiSiteTasksTransformedDTO
                        {
                            TotalActions = transformedResults.Select(x => new SiteValueDTO
                            {
                                SiteId = x.SiteId,
                                SiteName = x.SiteName,
                                Value = x.Counts.TotalActions
                            }).ToList(),
                            CompletedActions = transformedResults.Select(x => new SiteValueDTO
                            {
                                SiteId = x.SiteId,
                                SiteName = x.SiteName,
                                Value = x.Counts.CompletedActions
                            }).ToList(),
                            OpenActions = transformedResults.Select(x => new SiteValueDTO
                            {
                                SiteId = x.SiteId,
                                SiteName = x.SiteName,
                                Value = x.Counts.OpenActions
                            }).ToList(),
                            OverdueActions = transformedResults.Select(x => new SiteValueDTO
                            {
                                SiteId = x.SiteId,
                                SiteName = x.SiteName,
                                Value = x.Counts.OverdueActions
                            }).ToList()
                        };

                        response.Data = transformedResult;
                    }
                    else
                    {
                        // The totals sum rawResults rather than transformedResults. Zero-filled
                        // sites add nothing, so both give the same sums unless rawResults holds a
                        // site that allSites lacks.
                        var totalActionsAggregated = rawResults.Sum(x => x.Counts.TotalActions);
                        var completedActionsAggregated = rawResults.Sum(x => x.Counts.CompletedActions);
                        // Casting to decimal avoids integer division. For example, 13 completed of
                        // 40 gives 1300 / 40 = 32.5, reported as 32.50. A total of 0 gives 0
                        // instead of a division by zero.
                        var closedPercentage = totalActionsAggregated > 0
                            ? Math.Round((decimal)completedActionsAggregated * 100 / totalActionsAggregated, 2)
                            : 0m;

                        var responseData = new MultiSiteTasksDashboardCountsResponseDTO
                        {
                            Sites = transformedResults,
                            TotalActionAggregated = totalActionsAggregated,
                            ClosedPercentage = closedPercentage
                        };

                        response.Data = responseData;
                    }
                }

                // Reached only when no step above threw.
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetMultiSiteTaskCounts");
            }

            return response;
        }

        /// <summary>
        /// Treats each date as a calendar day in the organisation's time zone and turns it into a
        /// UTC bound. For a zone at UTC+5:30, FromDate day D becomes D 00:00 local, which is D-1
        /// 18:30 UTC. ConvertTimeToUtc throws if the value's Kind is Utc or Local and the zone is a
        /// different one.
        /// </summary>
        private void ApplyDateFilters(DashboardTaskCountFilters filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.FromDate.HasValue)
            {
                var localFrom = filter.FromDate.Value.Date;
                filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(localFrom, orgTimeZone);
            }

            if (filter.ToDate.HasValue)
            {
                var localTo = filter.ToDate.Value.Date;
                // Adding one day and subtracting one tick gives the last instant of the day, so
                // the whole ToDate day is included. For UTC+5:30, ToDate D becomes D
                // 23:59:59.9999999 local, which is D 18:29:59.9999999 UTC.
                filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(
                    localTo.AddDays(1).AddTicks(-1), orgTimeZone);
            }
        }

        /// <summary>
        /// Soft-deletes the task. On success it resets the status of any linked PSSR and removes
        /// the parent if no subtasks remain. It then writes an audit entry.
        /// </summary>
        public async Task<BaseResponse> DeleteTaskAsync(int orgId, int taskId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The lookup is scoped to the organisation, so a task id from another organisation
                // is reported as not found.
                var task = _repo.GetTaskById(taskId, orgId);
                if (task == null)
                {
                    response.Message = "Task not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var mimetoRepo = new TaltetorRepo(_conn);
                int pssrModuleId = mimetoRepo.GetMimetoModuleIdByModuleName("PSSR");
                // The PSSR link is read before the delete. A value of 0 or less means there is no
                // linked PSSR, and the status step below is skipped.
                int pssrId = _repo.GetPssrIdByTask(taskId, pssrModuleId);

                // Only a positive affected count counts as success. Zero leaves the response at
                // Fail with a generic message.
                int deleted = await _repo.SoftDeleteTaskAsync(orgId, taskId, _currentUserDetails.CurentUserId);

                if (deleted > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "Task deleted successfully";
                    // After a linked task is removed, the PSSR goes to PartiallyApprove if
                    // any of its tasks are still pending, otherwise to Approve.
                    if (pssrId > 0)
                    {
                        var pendingTaskCount = _repo.GetPendingTaskCountByPssr(pssrId, pssrModuleId);
                        var statusName = pendingTaskCount > 0
                            ? PssrStatusEnum.PartiallyApprove.ToString()
                            : PssrStatusEnum.Approve.ToString();
                        
                        await UpdatePssrStatusWithHistory(pssrId, orgId, statusName);
                    }

                    // When the deleted task was a subtask, the parent is removed permanently with
                    // a hard delete, but only once GetChildTasksByParentId returns no remaining
                    // children.
                    if (task.ParentTaskId.HasValue)
                    {
                        if (task.ParentTaskId.HasValue)
                        {
                            var remainingSubTasks = _repo.GetChildTasksByParentId(task.ParentTaskId.Value, orgId);
                            if (!remainingSubTasks.Any())
                            {
                                _repo.HardDeleteTaskById(task.ParentTaskId.Value, orgId);
                            }
                        }
                    }

                    // The audit stores the task as it was loaded before the delete as the old
                    // value and an empty object as the new value.
                    await LogAuditAsync(task.Id, AuditLogEntityType.Task, AuditLogChangeType.Deleted, task, new { });
                }
                else
                {
                    response.Message = "Something went wrong.";
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteTaskAsync");
            }

            return response;
        }

        /// <summary>
        /// Fetches the pending-with users for every task in a single repository call and groups
        /// them by TaskId. It then sets and saves PendingWith for each task. The organisation of
        /// the first task is used for the whole list. A null or empty list returns before any
        /// repository call.
        /// </summary>
        public void UpdatePendingWithUsers(List<TasksDBO> tasks, int taskModuleId)
        {
            if (tasks == null || !tasks.Any())
                return;

            var taskIds = tasks.Select(t => t.Id).ToList();
            var organisationId = tasks.First().OrganisationId;

            var allUsers = _repo.GetPendingWithUsersForTasks(taskIds, taskModuleId, organisationId)
                .GroupBy(p => p.TaskId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var task in tasks)
            {
                // There are three outcomes. No rows with status Assigned or Rejected falls back to
                // the assignee names. Rows such as users A and B give "A, B". No rows with any
                // other status leaves users null, so PendingWith becomes an empty string.
                if (!allUsers.TryGetValue(task.Id, out var users)
                    && (task.TaskStatusName == "Assigned" || task.TaskStatusName == "Rejected"))
                {
                    task.PendingWith = task.TaskAssigneeNames;
                }
                else
                {
                    var userNames = users?.Select(p => p.UserName) ?? Enumerable.Empty<string>();
                    task.PendingWith = string.Join(", ", userNames);
                }
                // One update call per task, including tasks whose PendingWith ended up empty.
                _repo.UpdateTaskPendingWith(task);
            }            
        }

        /// <summary>
        /// Validates in a fixed order: organisation, due date, comment, task, extension limit, then
        /// assignee. Any refusal returns before the database is changed. Only after all checks pass
        /// does it increment the counter and set the Extension Requested status in one transaction,
        /// then store the request and comment and notify.
        /// </summary>
        public async Task<BaseResponse> RequestTaskExtension(int organisationId, int taskId, ExtensionRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(organisationId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The new due date is compared with DateTime.UtcNow, so it is read as UTC. A date
                // equal to now is refused.
                if (!request.NewDueDate.HasValue || request.NewDueDate.Value <= DateTime.UtcNow)
                {
                    response.Message = "New due date must be a future date.";
                    return response;
                }

                if (string.IsNullOrWhiteSpace(request.Comment))
                {
                    response.Message = "Comment is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                var existingTask = _repo.GetTaskById(taskId, organisationId);
                if (existingTask == null)
                {
                    response.Message = "No task found for given taskId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var prefs = await organisationRepo.GetOrganisationPreferences(organisationId);
                // PageFlags is read as a JSON array of objects. Missing preferences or malformed
                // JSON throw, and the catch turns that into an Error response.
                var pages = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(prefs.PageFlags);
                var mimetoRepo = new TaltetorRepo(_conn);
                int taskModuleId = mimetoRepo.GetMimetoModuleIdByModuleName("Tasks");
                // The limit comes from the page flags entry whose mimetoModuleId matches the Tasks
                // module. If there is no entry or no NumExtensionsAllowed value, the limit is 0,
                // so every request is refused.
                int maxExtensions = Convert.ToInt32(
                    pages.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == taskModuleId)?["NumExtensionsAllowed"] ?? 0
                );
                // For example, with a limit of 2, a task that already has 2 requests is refused. A
                // task with 1 is allowed and goes to 2.
                if (existingTask.ExtensionsRequested >= maxExtensions)
                {
                    response.Message = "Extension request limit reached.";
                    return response;
                }

                var assigneeIds = _repo.GetTaskAssigneeIdsByTaskId(taskId, organisationId);
                // The current user must be among the task's assignees. Other users are refused
                // even if they can see the task.
                if (!assigneeIds.Contains(_currentUserDetails.CurentUserId))
                {
                    response.Message = "Only the task assignee can request an extension.";
                    return response;
                }

                // The connection is opened only here, after all read-only checks, so that the
                // transaction can span the next three repository calls.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                _repo.IncrementExtensionRequested(taskId, organisationId, transaction);
                // The status id is looked up inside the same transaction, so a failed lookup rolls
                // back the counter increment.
                var extensionRequestedStatus = _repo.GetTaskStatusIdByName(organisationId, "Extension Requested", transaction);
                _repo.UpdateTasksStatus(taskId, organisationId, extensionRequestedStatus, transaction);

                transaction.Commit();
                transaction = null;

                // Update task
                existingTask.TaskStatusName = "Extension Requested";
                // Keeps the in-memory task consistent with the committed status, because this
                // object is what the notification reads.
                existingTask.TaskStatus = extensionRequestedStatus;

                // The comment text embeds the requested date in dd-MMM-yyyy format ahead of the
                // user's comment.
                var comment = new TaskHistoryDBO
                {
                    EntityId = taskId,
                    EntityType = TaskCommentEntityType.Task,
                    Comments = $"Extension requested until {request.NewDueDate:dd-MMM-yyyy}: {request.Comment}",
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active,
                    CommentedBy = _currentUserDetails.CurentUserId
                };

                // The requested-date record and the comment are written after the commit. If
                // either insert throws, the increment and status change stay committed.
                var extensionRequest = new EntityExtensionRequestDBO
                {
                    EntityId = taskId,
                    EntityType = "Task",
                    OrgId = organisationId,
                    CurrentDueDate = existingTask.DueDate,
                    RequestedExtDate = request.NewDueDate.Value,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active
                };
                _repo.InsertEntityExtensionRequest(extensionRequest);
                
                comment.Id = _repo.InsertTaskComment(comment);
                // Errors inside the notification are caught and logged there, so they do not
                // change the Success result.
                SendTaskExtensionRequestNotification(existingTask, request, organisationId);

                response.Status = ResponseStatus.Success;
                response.Message = "Extension request submitted successfully.";
            }
            catch (Exception ex)
            {
                // Rollback runs only when a transaction was started and not yet committed; after
                // the commit the reference is cleared, so Rollback is skipped.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "RequestTaskExtension");
            }
            return response;
        }

        /// <summary>
        /// Sends a notification event to the Site EHS users configured for the task's site and the
        /// Tasks module. The user ids go into the event as a JSON string. If no users are found, it
        /// logs a warning and sends nothing. Every exception is logged and swallowed so the caller
        /// is never affected.
        /// </summary>
        private void SendTaskExtensionRequestNotification(TasksDBO task, ExtensionRequestDTO request, int organisationId)
        {
            try
            {
                var alratecRepo = new TaltetorRepo(_conn);
                int taskModuleId = alratecRepo.GetMimetoModuleIdByModuleName("Tasks");
                var siteEHSUserIds = _repo.GetSiteEHSUserIdFromPreferences(organisationId, task.SiteId, taskModuleId);
                if (siteEHSUserIds == null || siteEHSUserIds.Count == 0)
                {
                    _logger.Warn($"No Site EHS users found for siteId: {task.SiteId}, orgId: {organisationId}, taskId: {task.Id}");
                    return;
                }
                var siteEHSUserIdsString = JsonConvert.SerializeObject(siteEHSUserIds);
                var assigneeNames = _repo.GetTaskAssigneesByTaskId(task.Id, organisationId);
                // The requester shown in the event is the comma-joined list of all the task's
                // assignee names, not only the current user.
                var requestedByUserName = string.Join(", ", assigneeNames);

                var extDate = request.NewDueDate.HasValue ? request.NewDueDate.Value.ToString("dd-MMM-yyyy") : string.Empty;
                
                var notificationObject = new Event(Events.TASK_EXTENSION_REQUEST_NOTIFICATION.ToString());
                notificationObject.Add("UserIds", siteEHSUserIdsString);
                notificationObject.Add("OrganisationId", organisationId);
                notificationObject.Add("TaskId", task.Id);
                notificationObject.Add("TaskUid", task.TaskUid);
                notificationObject.Add("Comment", request.Comment);
                notificationObject.Add("RequestedExtensionDate", extDate);
                notificationObject.Add("RequestedByUserName", requestedByUserName);
                
                _logger.Info("Pushing Task Extension Request Notification Event to NSQ");
                _logger.Info("NotificationObject: {@Object}", notificationObject);
                
                // The topic name is read from the NOTIFICATIONS_TOPIC_NAME app setting at send
                // time.
                NsqHelper.AddToNSQ(
                    notificationObject,
                    ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],
                    true
                    );
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while sending task extension request notification");
            }
        }
        
        /// <summary>
        /// Resolves the target status name to an id and updates the PSSR, then adds a history entry
        /// naming the status in past tense. It returns without writing anything if the status is
        /// unknown (id of 0 or less), the PSSR is missing, or the PSSR already has that status, so
        /// repeat calls add no duplicate history.
        /// </summary>
        private async Task UpdatePssrStatusWithHistory(int pssrId, int orgId, string targetStatus)
        {
            var pssrRepo = new PssrRepo(_conn);

            int newStatusId = await pssrRepo.GetPssrStatusIdByStatusName(targetStatus, orgId);
            if (newStatusId <= 0)
                return;

            var existingPssr = await pssrRepo.GetPssrRequestById(orgId, pssrId);
            if (existingPssr == null || existingPssr.StatusId == newStatusId)
                return;

            var statusPastTense = pssrRepo.GetPssrStatusPastTenseName(orgId, newStatusId);
            pssrRepo.UpdatePssrRequestStatus(pssrId, orgId, newStatusId, _currentUserDetails.CurentUserId);

            var historyRecord = new PssrHistoryDBO
            {
                EntityId = pssrId,
                EntityType = PssrEntityType.PssrHistory,
                Comment = $"Status has been updated to {statusPastTense}",
                CreatedBy = _currentUserDetails.CurentUserId,
                ModifiedBy = _currentUserDetails.CurentUserId,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow,
                Status = RecordStatus.Active
            };

            pssrRepo.InsertPssrHistory(historyRecord);
        }
    }
}

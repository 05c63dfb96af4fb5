/*
 * Holds the task, status, category, comment, attachment, export and import entry points of
 * TaskBLL. Each returns a BaseResponse that starts as Fail. Failed validation returns early with a
 * message and usually an HTTP code, and any exception is logged and answered with Error and a
 * generic message. Methods share _conn: multi-row writes open it, run under one MySqlTransaction,
 * commit, then close it in finally. Audit logging and notifications run after the commit. Form
 * fields and uploaded files are read from HttpContext.Current, so those routes need a live
 * request.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The task routes' entry points (tasks, statuses, categories, comments, files, export and
    /// import) and the helpers the other TaskBLL parts call.
    /// </summary>
    public partial class TaskBLL : BaseBLL
    {
        #region Tasks

        /// <summary>
        /// Creates a task with its assignees and assets (and its sub tasks when TaskDetails are
        /// given) in one transaction, then logs it and notifies the assignees.
        /// </summary>
        public async Task<BaseResponse> CreateTask(int orgId, CreateTaskDTO createTask)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until the transaction begins and is set back to null after Commit, so the
            // catch only rolls back a transaction that is still open.
            MySqlTransaction transaction = null;
            try
            {
                if (createTask == null || string.IsNullOrWhiteSpace(createTask.TaskDescription))
                {
                    response.Message = "Task description is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (createTask.SiteId <= 0)
                {
                    response.Message = "Site is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                int statusId = createTask.TaskStatus;
                if (statusId <= 0)
                {
                    // Example: TaskStatus 0 with AssigneeIds [5] looks up "Assigned"; with null or
                    // empty assignees it looks up "Open". When no status of that name exists, the
                    // organisation's first status id is used.
                    var statusName = createTask.AssigneeIds != null && createTask.AssigneeIds.Any() ? "Assigned" : "Open";
                    statusId = _repo.GetTaskStatusByName(orgId, statusName)?.Id ?? _repo.GetFirstTaskStatus(orgId);
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                // One timestamp is shared by the task and its assignee rows, so their created and
                // modified times match.
                DateTime now = DateTime.UtcNow;
                // Null assignee and asset lists become empty lists so the Distinct calls below
                // never see null. A CreatedOn sent by the caller is kept; otherwise it is now.
                var task = new TasksDBO
                {
                    OrganisationId = orgId,
                    SiteId = createTask.SiteId,
                    CompanyId = createTask.CompanyId,
                    TaskTitle = createTask.TaskTitle,
                    TaskDescription = createTask.TaskDescription.Trim(),
                    DueDate = createTask.DueDate,
                    Priority = createTask.Priority,
                    TaskStatus = statusId,
                    TaskCategoryId = createTask.TaskCategoryId,
                    AssigneeIds = createTask.AssigneeIds ?? new List<int>(),
                    AssetIds = createTask.AssetIds ?? new List<int>(),
                    AuditId = createTask.AuditId,
                    MocId = createTask.MocId,
                    CreatedBy = currentUserId,
                    CreatedOn = createTask.CreatedOn ?? now,
                    ModifiedBy = currentUserId,
                    ModifiedOn = now,
                    Status = RecordStatus.Active
                };

                // The short codes are also passed to the sub task generation below. The UID is
                // built before the transaction starts, from the UIDs already stored.
                TaskShortCodesDTO shortCodes = _repo.GetTaskShortCodes(task);
                task.TaskUid = await GenerateTaskUidAsync(orgId, shortCodes);

                _conn.Open();
                transaction = _conn.BeginTransaction();
                // Needs the transaction; the returned id is what the assignee, asset and sub task
                // rows refer to, so this insert must come first.
                task.Id = _repo.CreateTask(task, transaction);

                // Duplicate user ids collapse: [4, 4, 7] gives two assignee rows.
                await _repo.BulkInsertTaskAssigneesAsync(task.AssigneeIds.Distinct().Select(userId => new TaskAssigneeDBO
                {
                    OrganisationId = orgId,
                    TaskId = task.Id,
                    UserId = userId,
                    CreatedBy = currentUserId,
                    CreatedOn = now,
                    ModifiedBy = currentUserId,
                    ModifiedOn = now,
                    Status = (int)RecordStatus.Active
                }).ToList(), transaction);

                foreach (var assetId in task.AssetIds.Distinct())
                {
                    _repo.InsertIntoTaskAssets(task.Id, assetId, currentUserId, transaction);
                }

                // Sub tasks are written in the same transaction, so they commit or roll back with
                // the parent. task.InsertedTaskIds, read after the commit, carries their ids.
                if (createTask.TaskDetails != null && createTask.TaskDetails.Any())
                {
                    await GenerateTaskByParentTask(task, createTask.TaskDetails, shortCodes, transaction);
                }

                // Everything after the commit runs against stored rows. Nulling the variable keeps
                // the catch from rolling back a committed transaction.
                transaction.Commit();
                transaction = null;

                var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                await AuditLogCreateTaskComment(task.Id, orgId, timeZone);
                // The parent id comes first, then each sub task id, and each gets its own event.
                var notifyIds = new List<int> { task.Id };
                notifyIds.AddRange(task.InsertedTaskIds);
                try
                {
                    // The task is committed; a failed notification is logged, not answered.
                    await NotifyTaskCreatedToAssignees(notifyIds, orgId);
                }
                catch (Exception ex)
                {
                    LogError(ex, notifyIds, "NotifyTaskCreatedToAssignees");
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Task created successfully";
                response.Data = new { TaskId = task.Id, task.TaskUid, SubTaskIds = task.InsertedTaskIds };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, createTask, "CreateTask");
            }
            finally
            {
                // Runs on every path, including the early validation returns, where the connection
                // was never opened.
                if (_conn.State == ConnectionState.Open) _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Queues the assignee notification (NOTIFICATION_TO_TASK_ASSIGNEES) for a task whose details
        /// the caller holds; nothing is sent when there are no assignees.
        /// </summary>
        public void SendTaskAssigneeNotifications(TasksDBO task, List<int> assigneeIds, int orgId)
        {
            // A null or empty list queues nothing.
            if (assigneeIds == null || !assigneeIds.Any())
            {
                return;
            }
            // Every returned user is sent, unlike NotifyTaskCreatedToAssignees, which matches
            // users to each task's own ids.
            var users = new UsersRepo(_conn).GetUserDetailsByIds(assigneeIds.Distinct().Cast<int?>().ToList());
            string dueDate = string.Empty;
            // The time zone is read only when there is a due date; if the converted string does
            // not parse, DueDate stays empty.
            if (task.DueDate.HasValue && DateTime.TryParse(DateConversionHelper.ConvertDateTimeToLocalString(task.DueDate.Value,
                    new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId)), out var localDue))
            {
                dueDate = localDue.ToString("dd-MMM-yyyy");
            }
            var message = new Event(Models.Events.NOTIFICATION_TO_TASK_ASSIGNEES.ToString());
            message.Add("TaskId", task.Id);
            message.Add("OrganisationId", orgId);
            message.Add("TaskUid", task.TaskUid);
            // A null priority is sent as the name of Priority value 0, where the batch method
            // sends an empty string.
            message.Add("TaskPriority", ((Priority)(task.Priority ?? 0)).ToString());
            message.Add("TaskDescription", task.TaskDescription);
            message.Add("DueDate", dueDate);
            message.Add("AssigneeUserDetails", JsonConvert.SerializeObject(users));
            message.Add("CategoryName", task.CategoryName);
            NsqHelper.AddToNSQ(message, ConfigurationManager.AppSettings["TASK_ASSIGNEE_NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>One page of the organisation's tasks with the filter given.</summary>
        public async Task<BaseResponse> GetAllTask(int orgId, TaskFilterParam filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter becomes a default one. OrgId and CurrentUserId are always
                // overwritten with the route's organisation and the session user.
                filter = filter ?? new TaskFilterParam();
                filter.OrgId = orgId;
                filter.CurrentUserId = _currentUserDetails.CurentUserId;
                TaskResult result = await _repo.GetAllTask(filter);
                response.Status = ResponseStatus.Success;
                response.Data = new { Tasks = result.TaskList, result.RecordCount };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, filter, "GetAllTask");
            }
            return response;
        }

        /// <summary>The task with its assignees, reminders, files, checklist answers and comments.</summary>
        public async Task<BaseResponse> GetTaskByTaskId(int orgId, int taskId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Only the first row returned for the id is used.
                var task = _repo.GetTaskByTaskId(orgId, taskId).FirstOrDefault();
                if (task == null)
                {
                    response.Message = "Task not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // Each section is loaded with its own repository call, and only once the task is
                // known to exist.
                task.TaskRemainder = _repo.GetTaskReminderByTaskId(taskId);
                task.Attachments = _repo.GetTaskAttachments(taskId, EntityType.Tasks);
                task.TaskHistory = _repo.GetTaskHistory(taskId);
                task.TempSubTask = await _repo.GetTemporarySubTasks(taskId, orgId);
                task.LinkedEntity = _repo.GetLinkedEntityDetailsByTaskId(taskId);
                response.Status = ResponseStatus.Success;
                response.Data = task;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetTaskByTaskId");
            }
            return response;
        }

        /// <summary>
        /// Updates a task from the multipart form's "Request" JSON (a TasksDBO): its fields, its
        /// assignees and assets when given, an optional comment, then logs the change.
        /// </summary>
        public async Task<BaseResponse> UpdateTask(int orgId, int taskId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // The body is a multipart form: the task fields come as JSON in the "Request"
                // field.
                string requestJson = HttpContext.Current.Request.Form["Request"];
                if (string.IsNullOrWhiteSpace(requestJson))
                {
                    response.Message = "Invalid request: missing Request Json.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                TasksDBO update;
                try
                {
                    // Any deserialization exception is answered as 400, not logged.
                    update = JsonConvert.DeserializeObject<TasksDBO>(requestJson);
                }
                catch
                {
                    response.Message = "Invalid JSON format";
                    response.HttpStatusCode = 400;
                    return response;
                }

                var existing = _repo.GetTaskById(taskId, orgId);
                if (existing == null)
                {
                    response.Message = "Task not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // Snapshot taken before any change, for the audit diff written after the commit.
                var before = await _repo.GetAuditLogTaskDetails(taskId, orgId);

                int currentUserId = _currentUserDetails.CurentUserId;
                // Merge rule: null, non-positive or blank values keep the stored value, so these
                // fields cannot be cleared here. TaskTitle checks only for null, so an empty title
                // does overwrite the stored one.
                existing.SiteId = update.SiteId > 0 ? update.SiteId : existing.SiteId;
                existing.CompanyId = update.CompanyId ?? existing.CompanyId;
                existing.TaskTitle = update.TaskTitle ?? existing.TaskTitle;
                existing.TaskDescription = string.IsNullOrWhiteSpace(update.TaskDescription) ? existing.TaskDescription : update.TaskDescription.Trim();
                existing.DueDate = update.DueDate ?? existing.DueDate;
                existing.Priority = update.Priority ?? existing.Priority;
                existing.TaskCategoryId = update.TaskCategoryId ?? existing.TaskCategoryId;
                existing.TaskStatus = update.TaskStatus > 0 ? update.TaskStatus : existing.TaskStatus;
                existing.ModifiedBy = currentUserId;
                existing.ModifiedOn = DateTime.UtcNow;

                _conn.Open();
                transaction = _conn.BeginTransaction();
                _repo.UpdateTask(existing, transaction);
                // Null AssigneeIds leaves the assignees untouched. An empty list deletes them all
                // and inserts none; the same holds for AssetIds below.
                if (update.AssigneeIds != null)
                {
                    _repo.DeleteTaskAssignees(taskId, orgId, transaction);
                    await _repo.BulkInsertTaskAssigneesAsync(update.AssigneeIds.Distinct().Select(userId => new TaskAssigneeDBO
                    {
                        OrganisationId = orgId,
                        TaskId = taskId,
                        UserId = userId,
                        CreatedBy = currentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedBy = currentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        Status = (int)RecordStatus.Active
                    }).ToList(), transaction);
                }
                if (update.AssetIds != null)
                {
                    _repo.DeleteTaskAssets(taskId, currentUserId, transaction);
                    foreach (var assetId in update.AssetIds.Distinct())
                    {
                        _repo.InsertIntoTaskAssets(taskId, assetId, currentUserId, transaction);
                    }
                }
                // The connection is closed right after the commit. The comment insert and the
                // audit reads that follow run outside the transaction.
                transaction.Commit();
                transaction = null;
                _conn.Close();

                if (!string.IsNullOrWhiteSpace(update.Comment))
                {
                    // CommentedBy falls back to the current user inside NewComment.
                    _repo.InsertTaskComment(NewComment(taskId, TaskCommentEntityType.Task, update.Comment, update.CommentedBy, false));
                }

                // Read after the commit, so the audit log compares stored state before and after.
                var after = await _repo.GetAuditLogTaskDetails(taskId, orgId);
                await LogAuditAsync(taskId, AuditLogEntityType.Task, AuditLogChangeType.Updated, before, after);

                response.Status = ResponseStatus.Success;
                response.Message = "Task updated successfully";
                response.Data = new { TaskId = taskId };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateTask");
            }
            finally
            {
                if (_conn.State == ConnectionState.Open) _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// The next task UID for the short codes: the organisation's UID format as a prefix and a
        /// five-digit serial one past the highest serial in use under that prefix.
        /// </summary>
        public async Task<string> GenerateTaskUidAsync(int orgId, TaskShortCodesDTO shortCodes)
        {
            var formatOptions = await GetTaskUidFormatOptionsAsync(orgId);
            // A null separator from the format options defaults to "/".
            var separator = formatOptions.Separator ?? "/";
            var prefix = BuildTaskUidPrefix(shortCodes, formatOptions);
            var existingUids = await _repo.GetExistingTaskUids(orgId);
            // Only UIDs starting with prefix plus separator count. A tail that is not a number
            // counts as 0, and no matches gives 0. Example with prefix "P" and "/": stored
            // "P/00012" and "P/00007" give 12, so the result is "P/00013".
            int lastSerial = existingUids
                .Where(uid => uid != null && uid.StartsWith(prefix + separator))
                .Select(uid => int.TryParse(uid.Substring(prefix.Length + separator.Length), out var n) ? n : 0)
                .DefaultIfEmpty(0)
                .Max();
            // D5 pads to at least five digits; serial 100000 prints all six.
            return string.Format("{0}{1}{2:D5}", prefix, separator, lastSerial + 1);
        }

        #endregion

        #region Statuses

        /// <summary>
        /// Creates an organisation status after checking that the trimmed name is present and not
        /// already used.
        /// </summary>
        public async Task<BaseResponse> CreateTaskStatus(int orgId, CreateTaskStatusDTO taskStatus)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (taskStatus == null || string.IsNullOrWhiteSpace(taskStatus.Name))
                {
                    response.Message = "Status name is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Name clashes are checked with the trimmed name, through the repository's own
                // lookup; a match answers 409.
                if (_repo.GetTaskStatusByName(orgId, taskStatus.Name.Trim()) != null)
                {
                    response.Message = "Status name already exists.";
                    response.HttpStatusCode = 409;
                    return response;
                }
                var dbo = new TaskStatusDBO
                {
                    OrganisationId = orgId,
                    Name = taskStatus.Name.Trim(),
                    StatusDescription = taskStatus.StatusDescription,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };
                // The id from the insert is set on the returned object and logged as a creation
                // with no old value.
                dbo.Id = _repo.CreateTaskStatus(dbo);
                await LogAuditAsync(dbo.Id, AuditLogEntityType.TaskStatus, AuditLogChangeType.Created, null, new { dbo.Name, dbo.StatusDescription });
                response.Status = ResponseStatus.Success;
                response.Message = "Status created successfully";
                response.Data = dbo;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, taskStatus, "CreateTaskStatus");
            }
            return response;
        }

        /// <summary>
        /// Runs synchronously and wraps the result in a completed task.
        /// </summary>
        public Task<BaseResponse> GetTaskStatusById(int orgId, int statusId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var status = _repo.GetTaskStatusById(orgId, statusId);
                if (status == null)
                {
                    response.Message = "Status not found.";
                    response.HttpStatusCode = 404;
                }
                else
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = status;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetTaskStatusById");
            }
            return Task.FromResult(response);
        }

        /// <summary>
        /// Renames or redescribes a status and logs the old and new values.
        /// </summary>
        public async Task<BaseResponse> UpdateTaskStatus(int orgId, int statusId, CreateTaskStatusDTO taskStatus)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (taskStatus == null || string.IsNullOrWhiteSpace(taskStatus.Name))
                {
                    response.Message = "Status name is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                var existing = _repo.GetTaskStatusById(orgId, statusId);
                if (existing == null)
                {
                    response.Message = "Status not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // The clone is what gets written, so existing keeps its old values for the audit
                // diff.
                var updated = existing.Clone();
                updated.Name = taskStatus.Name.Trim();
                updated.StatusDescription = taskStatus.StatusDescription;
                updated.ModifiedBy = _currentUserDetails.CurentUserId;
                updated.ModifiedOn = DateTime.UtcNow;
                _repo.UpdateTaskStatus(updated);
                await LogAuditAsync(statusId, AuditLogEntityType.TaskStatus, AuditLogChangeType.Updated,
                    new { existing.Name, existing.StatusDescription }, new { updated.Name, updated.StatusDescription });
                response.Status = ResponseStatus.Success;
                response.Message = "Status updated successfully";
                response.Data = updated;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, taskStatus, "UpdateTaskStatus");
            }
            return response;
        }

        /// <summary>Soft-deletes a status that no active task is in.</summary>
        public async Task<BaseResponse> DeleteTaskStatus(int orgId, int statusId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var existing = _repo.GetTaskStatusById(orgId, statusId);
                if (existing == null)
                {
                    response.Message = "Status not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // Refused with 409 while any task counts as being in this status; the status row
                // is soft-deleted only when the count is zero.
                if (_repo.CountTasksInStatus(orgId, statusId) > 0)
                {
                    response.Message = "Status is in use by tasks.";
                    response.HttpStatusCode = 409;
                    return response;
                }
                _repo.DeleteTaskStatus(orgId, statusId, _currentUserDetails.CurentUserId);
                await LogAuditAsync(statusId, AuditLogEntityType.TaskStatus, AuditLogChangeType.Deleted, new { existing.Name }, new { });
                response.Status = ResponseStatus.Success;
                response.Message = "Status deleted successfully";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteTaskStatus");
            }
            return response;
        }

        public Task<BaseResponse> GetAllTaskStatuses(int orgId, TaskStatusFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // recordCount is filled by the repository next to the page of statuses.
                var statuses = _repo.GetAllTaskStatuses(orgId, filter, out int recordCount);
                response.Status = ResponseStatus.Success;
                response.Data = new { TaskStatuses = statuses, RecordCount = recordCount };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, filter, "GetAllTaskStatuses");
            }
            return Task.FromResult(response);
        }

        #endregion

        #region Categories

        /// <summary>Creates a category with its checklist questions and options, sites and asset types.</summary>
        public async Task<BaseResponse> CreateTaskCategory(int orgId, CreateTaskCategoryDTO taskCategory)
        {
            return await SaveTaskCategory(orgId, null, taskCategory);
        }

        /// <summary>
        /// Renames or redescribes a category and replaces its sites and asset types; checklist
        /// questions given without an id are added.
        /// </summary>
        public async Task<BaseResponse> UpdateTaskCategory(int orgId, int categoryId, CreateTaskCategoryDTO taskCategory)
        {
            return await SaveTaskCategory(orgId, categoryId, taskCategory);
        }

        /// <summary>
        /// Shared by create (categoryId null) and update. Validates the name, builds the category
        /// row, then writes the category, site mappings and new checklists in one transaction.
        /// Asset types and the audit entry are written after the commit.
        /// </summary>
        private async Task<BaseResponse> SaveTaskCategory(int orgId, int? categoryId, CreateTaskCategoryDTO taskCategory)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                if (taskCategory == null || string.IsNullOrWhiteSpace(taskCategory.Name))
                {
                    response.Message = "Category name is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                var sameName = _repo.TaskCategoryByName(orgId, taskCategory.Name.Trim());
                // On create categoryId is null, so any category with this name answers 409. On
                // update, only a different category with the same name does.
                if (sameName != null && sameName.Id != categoryId)
                {
                    response.Message = "Category name already exists.";
                    response.HttpStatusCode = 409;
                    return response;
                }
                TaskCategoryDBO existing = null;
                if (categoryId.HasValue)
                {
                    // Opened and closed around this read so the connection is closed again when
                    // the transaction opens it below.
                    _conn.Open();
                    existing = _repo.GetTaskCategoryById(orgId, categoryId.Value);
                    _conn.Close();
                    if (existing == null)
                    {
                        response.Message = "Category not found";
                        response.HttpStatusCode = 404;
                        return response;
                    }
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime now = DateTime.UtcNow;
                // A fresh row is written even on update. On update the short code, creator and
                // created time are taken from the stored category.
                var dbo = new TaskCategoryDBO
                {
                    Id = categoryId ?? 0,
                    OrganisationId = orgId,
                    Name = taskCategory.Name.Trim(),
                    CategoryDescription = taskCategory.CategoryDescription,
                    EnableAssetAssociation = taskCategory.EnableAssetAssociation,
                    ShortCode = existing?.ShortCode ?? new string(taskCategory.Name.Trim().Where(char.IsLetterOrDigit).Take(3).ToArray()).ToUpperInvariant(),
                    CreatedBy = existing?.CreatedBy ?? currentUserId,
                    CreatedOn = existing?.CreatedOn ?? now,
                    ModifiedBy = currentUserId,
                    ModifiedOn = now,
                    Status = RecordStatus.Active
                };

                _conn.Open();
                transaction = _conn.BeginTransaction();
                // Update clears the old site mappings before the new ones are inserted. Create
                // needs the new id before any child row.
                if (categoryId.HasValue)
                {
                    await _repo.UpdateTaskCategory(dbo, transaction);
                    _repo.DeleteTaskCategoryLocations(dbo.Id, currentUserId, transaction);
                }
                else
                {
                    dbo.Id = _repo.CreateTaskCategory(dbo, transaction);
                }

                // No site ids means an updated category ends with no site mappings.
                if (taskCategory.SiteIds != null && taskCategory.SiteIds.Any())
                {
                    _repo.InsertTaskCategoryLocationMappings(taskCategory.SiteIds.Distinct().Select(siteId => new TaskCategoryLocationDBO
                    {
                        TaskCategoryId = dbo.Id,
                        LocationId = siteId,
                        CreatedOn = now,
                        Status = RecordStatus.Active
                    }).ToList(), transaction);
                }

                // Only questions without a ChecklistId and with text are inserted; questions that
                // already exist are neither changed nor removed here.
                var newChecklists = (taskCategory.Checklists ?? new List<TaskChecklistDTO>())
                    .Where(c => !c.ChecklistId.HasValue && !string.IsNullOrWhiteSpace(c.Question)).ToList();
                if (newChecklists.Any())
                {
                    // A missing DisplayOrder becomes its position in the filtered list plus one:
                    // three questions sent with 0 get 1, 2 and 3. The option rows below use
                    // ids[i], so the repository must return the new ids in list order.
                    var ids = _repo.CreateTaskChecklists(newChecklists.Select((c, i) => new TaskChecklistDBO
                    {
                        CategoryId = dbo.Id,
                        Question = c.Question.Trim(),
                        DisplayOrder = c.DisplayOrder > 0 ? c.DisplayOrder : i + 1,
                        IsMandatory = c.IsMandatory,
                        MultiSelect = c.MultiSelect,
                        QuestionType = c.QuestionType,
                        CreatedBy = currentUserId
                    }).ToList(), transaction);
                    var options = new List<TaskChecklistOptionDBO>();
                    for (int i = 0; i < newChecklists.Count; i++)
                    {
                        var labels = newChecklists[i].Options ?? new List<ChecklistOptionDTO>();
                        // Blank labels are skipped before numbering, so a missing option order
                        // counts only the kept labels.
                        options.AddRange(labels.Where(o => !string.IsNullOrWhiteSpace(o.OptionLabel)).Select((o, j) => new TaskChecklistOptionDBO
                        {
                            ChecklistId = ids[i],
                            Label = o.OptionLabel.Trim(),
                            DisplayOrder = o.DisplayOrder > 0 ? o.DisplayOrder : j + 1,
                            CreatedBy = currentUserId,
                            CreatedOn = now
                        }));
                    }
                    if (options.Any())
                    {
                        _repo.CreateTaskChecklistOptions(options, transaction);
                    }
                }
                transaction.Commit();
                transaction = null;
                _conn.Close();

                // Asset type changes are made after the commit and without the transaction. On
                // update the old asset types are always removed; new ones are added only when
                // association is enabled, so turning it off clears them.
                if (categoryId.HasValue)
                {
                    _repo.DeleteAssetTypesForCategory(dbo.Id, currentUserId, now);
                }
                if (taskCategory.EnableAssetAssociation)
                {
                    _repo.InsertAssetTypesForCategory(dbo.Id, taskCategory.AssetTypeIds, currentUserId, null);
                }

                // A create logs no old value; an update logs the stored name and description.
                await LogAuditAsync(dbo.Id, AuditLogEntityType.TaskCategory,
                    categoryId.HasValue ? AuditLogChangeType.Updated : AuditLogChangeType.Created,
                    existing == null ? null : new { existing.Name, existing.CategoryDescription },
                    new { dbo.Name, dbo.CategoryDescription });

                response.Status = ResponseStatus.Success;
                response.Message = categoryId.HasValue ? "Category updated successfully" : "Category created successfully";
                response.Data = new { CategoryId = dbo.Id, dbo.ShortCode };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, taskCategory, "SaveTaskCategory");
            }
            finally
            {
                if (_conn.State == ConnectionState.Open) _conn.Close();
            }
            return response;
        }

        /// <summary>Soft-deletes the category, its tasks and their references.</summary>
        public async Task<BaseResponse> DeleteTaskCategoriesAsync(int orgId, int categoryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The task ids are read before the category is soft-deleted. A false result from
                // the category delete answers 404 before anything else is touched.
                var taskIds = await _repo.GetAllTasksByCategoryId(orgId, categoryId);
                bool deleted = await _repo.SoftDeleteTaskCategoriesById(orgId, categoryId);
                if (!deleted)
                {
                    response.Message = "Category not found";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // Category references, the tasks and the tasks' references are deleted by separate
                // calls, not in one transaction.
                await _repo.SoftDeleteCategoryReferences(orgId, categoryId);
                if (taskIds.Any())
                {
                    await _repo.SoftDeleteTasksById(orgId, taskIds);
                    await _repo.SoftDeleteReferencesByTaskId(orgId, taskIds);
                }
                await LogAuditAsync(categoryId, AuditLogEntityType.TaskCategory, AuditLogChangeType.Deleted, new { CategoryId = categoryId }, new { });
                response.Status = ResponseStatus.Success;
                response.Message = "Category deleted successfully";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteTaskCategoriesAsync");
            }
            return response;
        }

        /// <summary>
        /// Full category list; the shared helper turns the page number into a row offset.
        /// </summary>
        public Task<BaseResponse> GetAllTaskCategories(int orgId, TaskCategoryFilter filter)
        {
            return Task.FromResult(ListCategories(orgId, filter, false));
        }

        public Task<BaseResponse> GetAllTaskCategoriesForDropdown(int orgId, TaskCategoryFilter filter)
        {
            return Task.FromResult(ListCategories(orgId, filter, true));
        }

        /// <summary>
        /// Pages and fetches categories for both list routes; dropdown picks the repository query
        /// and the name in the error log.
        /// </summary>
        private BaseResponse ListCategories(int orgId, TaskCategoryFilter filter, bool dropdown)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                filter = filter ?? new TaskCategoryFilter();
                // The repository reads PageNumber as the row offset of its LIMIT.
                if (filter.PageNumber > 0 && filter.PageLimit > 0)
                {
                    // Example: page 3 with limit 20 becomes offset 40. The caller's filter object
                    // is changed in place, and a non-positive page or limit is passed on
                    // unchanged.
                    filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;
                }
                int recordCount;
                var categories = dropdown
                    ? _repo.GetAllTaskCategoriesForDropdown(orgId, filter, out recordCount)
                    : _repo.GetAllTaskCategories(orgId, filter, out recordCount);
                response.Status = ResponseStatus.Success;
                response.Data = new { TaskCategories = categories, RecordCount = recordCount };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, filter, dropdown ? "GetAllTaskCategoriesForDropdown" : "GetAllTaskCategories");
            }
            return response;
        }

        #endregion

        #region Comments and files

        public Task<BaseResponse> GetTaskCommentsAsync(int orgId, int entityId, TaskCommentEntityType type)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Comments are task history rows for the given entity id and type.
                response.Data = _repo.GetTaskHistoryByTaskId(entityId, type);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetTaskCommentsAsync");
            }
            return Task.FromResult(response);
        }

        public async Task<BaseResponse> GetTaskReopenCommentsAsync(int orgId, int taskId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Only reopen comments for a task entity are returned.
                response.Data = await _repo.GetTaskReopenCommentsAsync(taskId, TaskCommentEntityType.Task);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetTaskReopenCommentsAsync");
            }
            return response;
        }

        /// <summary>
        /// Adds a comment (a reopen comment when isReopenComment) to the task; a status id given
        /// with it moves the task to that status.
        /// </summary>
        public async Task<BaseResponse> AddTaskCommentAsync(int orgId, int taskId, CreateTaskCommentRequestDTO request, bool isReopenComment)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Comment))
                {
                    response.Message = "Comment is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // The task must belong to the organisation before any comment is written.
                var task = _repo.GetTaskById(taskId, orgId);
                if (task == null)
                {
                    response.Message = "Task not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                var comment = NewComment(taskId, TaskCommentEntityType.Task, request.Comment, request.CommentedBy, isReopenComment);
                comment.Id = _repo.InsertTaskComment(comment);
                // The status changes only when a different status id is given. The email is sent
                // only when that status row can be read back, and nothing here is transactional.
                if (request.TaskStatusId.HasValue && request.TaskStatusId.Value != task.TaskStatus)
                {
                    _repo.UpdateTasksStatus(taskId, orgId, request.TaskStatusId.Value, null);
                    var status = _repo.GetTaskStatusById(orgId, request.TaskStatusId.Value);
                    if (status != null)
                    {
                        SendTaskStatusUpdateEmail(taskId, status.Name, orgId);
                    }
                }
                response.Status = ResponseStatus.Success;
                response.Message = "Comment added successfully";
                response.Data = comment;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, request, "AddTaskCommentAsync");
            }
            return await Task.FromResult(response);
        }

        /// <summary>
        /// Builds an active comment row with trimmed text; callers must pass non-null text. A null
        /// commentedBy falls back to the current user, who is always the creator and modifier.
        /// </summary>
        private TaskHistoryDBO NewComment(int entityId, TaskCommentEntityType type, string text, int? commentedBy, bool isReopenComment)
        {
            int currentUserId = _currentUserDetails.CurentUserId;
            return new TaskHistoryDBO
            {
                EntityId = entityId,
                EntityType = type,
                Comments = text.Trim(),
                CommentedBy = commentedBy ?? currentUserId,
                CreatedBy = currentUserId,
                CreatedOn = DateTime.UtcNow,
                ModifiedBy = currentUserId,
                ModifiedOn = DateTime.UtcNow,
                Status = RecordStatus.Active,
                IsReopenComment = isReopenComment
            };
        }

        /// <summary>Files of the request saved to the task (entity type Tasks).</summary>
        public async Task<BaseResponse> InsertTaskAttachments(int orgId, int taskId)
        {
            if (_repo.GetTaskById(taskId, orgId) == null)
            {
                return new BaseResponse(ResponseStatus.Fail) { Message = "Task not found.", HttpStatusCode = 404 };
            }
            // The task id is the entity id the files are stored under.
            return await Task.FromResult(SaveRequestFiles(orgId, taskId, EntityType.Tasks, "TASK_ATTACHMENTS_FOLDER"));
        }

        /// <summary>Files of the request saved to a task comment (entity type TaskHistory).</summary>
        public BaseResponse UploadTaskHistoryAttachments(int orgId, int taskId, int taskCommentId)
        {
            if (_repo.GetTaskById(taskId, orgId) == null)
            {
                return new BaseResponse(ResponseStatus.Fail) { Message = "Task not found.", HttpStatusCode = 404 };
            }
            // The files are stored under the comment id. The task id only confirms that the task
            // exists in the organisation.
            return SaveRequestFiles(orgId, taskCommentId, EntityType.TaskHistory, "TASK_ATTACHMENTS_FOLDER");
        }

        /// <summary>Files of the request saved to a category as its associated documents.</summary>
        public BaseResponse UploadTaskCategoryAssociatedDocuments(int orgId, int categoryId)
        {
            return SaveRequestFiles(orgId, categoryId, EntityType.TaskCategoryAssociatedDocuments, "TASK_ATTACHMENTS_FOLDER");
        }

        /// <summary>
        /// Validates and saves each uploaded file of the current request in order, then inserts one
        /// attachment row per file in a single call.
        /// </summary>
        private BaseResponse SaveRequestFiles(int orgId, int entityId, EntityType entityType, string folderSetting)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var files = HttpContext.Current.Request.Files;
                if (files.Count == 0)
                {
                    response.Message = "No files were uploaded.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // The organisation settings hold the size limits; the async call is waited on
                // synchronously.
                var settings = new OrganisationRepo(_conn).GetOrganisationSettings(orgId).GetAwaiter().GetResult();
                var rows = new List<IncidentHistoryAttachmentDBO>();
                for (int i = 0; i < files.Count; i++)
                {
                    Helpers.Attachment attachment = AttachmentsHelper.ConvertToAttachment(files[i]);
                    // This check and the size check below return Fail without setting an HTTP
                    // code.
                    if (attachment == null || attachment.AttachmentType == null)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }
                    if (!AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, settings))
                    {
                        response.Message = "File size exceeds the allowed limit";
                        return response;
                    }
                    // The stored path comes from the helper; the folder comes from the app setting
                    // named by folderSetting.
                    attachment.RelativePath = AttachmentsHelper.SaveAttachment(attachment, ConfigurationManager.AppSettings[folderSetting], orgId);
                    rows.Add(new IncidentHistoryAttachmentDBO
                    {
                        AttachmentTypeName = attachment.AttachmentType.ToString(),
                        Path = attachment.RelativePath,
                        EntityType = entityType,
                        EntityId = entityId,
                        Created = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        FileName = attachment.FileName
                    });
                }
                // Rows go through IncidentsRepo on the connection string, not _conn. EntityType
                // and EntityId say which record each file belongs to.
                new IncidentsRepo(_connectionString).InsertIncidentHistoryAttachments(rows);
                response.Status = ResponseStatus.Success;
                response.Data = new { Paths = rows.Select(r => r.Path).ToList() };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "SaveRequestFiles");
            }
            return response;
        }

        #endregion

        #region Export and import

        /// <summary>Writes the filtered tasks to an xlsx file in EXPORTS_FOLDER and returns its path.</summary>
        public async Task<BaseResponse> ExportTasks(int orgId, ExportTaskFilter exportFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                exportFilter = exportFilter ?? new ExportTaskFilter();
                exportFilter.OrgId = orgId;
                // Page 1 with an int.MaxValue limit asks for every matching task in one page.
                exportFilter.PageNumber = 1;
                exportFilter.PageLimit = int.MaxValue;
                var result = await _repo.GetAllTask(exportFilter);
                if (result.TaskList == null || !result.TaskList.Any())
                {
                    // No rows means a Fail answer and no file.
                    response.Message = "No records found.";
                    return response;
                }
                string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"] ?? "dd-MMM-yyyy";
                var table = new DataTable("Tasks");
                foreach (var column in new[] { "Task ID", "Site", "Category", "Description", "Priority", "Status", "Assigned To", "Due Date", "Created On", "Created By" })
                {
                    table.Columns.Add(column);
                }
                foreach (var t in result.TaskList)
                {
                    // Values must stay in the same order as the column names above. Due and
                    // created times are shown in the organisation's time zone, in
                    // EXPORTS_DATE_FORMAT or dd-MMM-yyyy.
                    table.Rows.Add(t.TaskUid, t.SiteName, t.CategoryName, t.TaskDescription, t.Priority.ToString(), t.TaskStatusName,
                        t.AssigneeNamesString,
                        t.DueDate.HasValue ? TimeConverter.LocalTime(t.DueDate.Value, timeZone).ToString(dateFormat) : string.Empty,
                        TimeConverter.LocalTime(t.CreatedOn, timeZone).ToString(dateFormat), t.CreatedByName);
                }
                if (exportFilter.Column != null && exportFilter.Column.Any())
                {
                    // Column names are matched ignoring case, and only the listed ones stay:
                    // ["status", "due date"] leaves Status and Due Date. ToList takes a copy
                    // first, since the columns collection cannot change while it is being
                    // enumerated.
                    foreach (var column in table.Columns.Cast<DataColumn>().Where(c => !exportFilter.Column.Contains(c.ColumnName, StringComparer.OrdinalIgnoreCase)).ToList())
                    {
                        table.Columns.Remove(column);
                    }
                }
                // The name is stamped to the second in the organisation's local time.
                string fileName = "Tasks_" + TimeConverter.LocalTime(DateTime.UtcNow, timeZone).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".xlsx";
                string relativePath = Path.Combine(ConfigurationManager.AppSettings["EXPORTS_FOLDER"] ?? "Exports", fileName);
                // The relative path is mapped under the application root, and the folder is
                // created if missing.
                string fullPath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                ExcelHelper.WriteDataToFile(table, fullPath, "Tasks");
                response.Status = ResponseStatus.Success;
                // Backslashes from Path.Combine become forward slashes in the returned path.
                response.Data = new { FilePath = relativePath.Replace('\\', '/') };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, exportFilter, "ExportTasks");
            }
            return response;
        }

        /// <summary>An xlsx template with the import columns and the organisation's sites and categories.</summary>
        public async Task<BaseResponse> ExportTaskBulkImportTemplate(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The module's custom name goes into two header cells: "Job" gives "Job Category".
                string moduleName = TaskModuleCustomName(orgId);
                var workbook = new XSSFWorkbook();
                var sheet = workbook.CreateSheet("Tasks");
                // Row 0 of the "Tasks" sheet holds the import headers in GetTaskBulkImportHeaders
                // order.
                var header = sheet.CreateRow(0);
                var headers = GetTaskBulkImportHeaders(moduleName).ToList();
                for (int i = 0; i < headers.Count; i++)
                {
                    header.CreateCell(i).SetCellValue(headers[i]);
                }
                var categories = await _repo.GetTaskCategoriesByOrgId(orgId);
                // Category names fill column A of a second sheet, one per row, starting at row 0.
                var lists = workbook.CreateSheet("Categories");
                for (int i = 0; i < categories.Count; i++)
                {
                    lists.CreateRow(i).CreateCell(0).SetCellValue(categories[i].Name);
                }
                string relativePath = Path.Combine(ConfigurationManager.AppSettings["EXPORTS_FOLDER"] ?? "Exports",
                    "Task_Bulk_Import_Template_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".xlsx");
                string fullPath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                // File.Create replaces any file with the same name.
                using (var stream = File.Create(fullPath))
                {
                    workbook.Write(stream);
                }
                response.Status = ResponseStatus.Success;
                response.Data = new { FilePath = relativePath.Replace('\\', '/') };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "ExportTaskBulkImportTemplate");
            }
            return response;
        }

        /// <summary>
        /// Reads the uploaded xlsx, validates each row and creates the valid ones; returns the
        /// per-row results and a summary.
        /// </summary>
        public async Task<BaseResponse> ImportTasksFromExcel(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Only the first uploaded file is read.
                var files = HttpContext.Current.Request.Files;
                if (files.Count == 0)
                {
                    response.Message = "No file was uploaded.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    // Answered as Fail with no HTTP code.
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }
                string moduleName = TaskModuleCustomName(orgId);
                List<TaskBulkImportRowDTO> rows;
                try
                {
                    // Parse problems come back as InvalidDataException and are answered as 400
                    // with its message; other exceptions reach the outer catch.
                    rows = ParseTaskBulkImportRows(files[0].InputStream, moduleName);
                }
                catch (InvalidDataException ex)
                {
                    response.Message = ex.Message;
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Sites come from the ones the current user can access. The context holds the
                // lookups every row is checked against, and the assignee users are loaded once for
                // all rows.
                var siteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                var context = await BuildBulkImportContextAsync(orgId, organisation, siteIds);
                context.PreloadedAssigneeUsers = PreloadAssigneeUsersForImport(orgId, rows);

                var results = new List<TaskBulkImportResultDTO>();
                var valid = new List<TaskBulkImportValidatedRowDTO>();
                foreach (var row in rows)
                {
                    // A null result means the row failed and message says why; the row gets a
                    // result with no UID.
                    var validated = ValidateBulkImportRow(orgId, row, context, moduleName, out string message);
                    if (validated == null)
                    {
                        results.Add(ImportResult(row, null, message));
                    }
                    else
                    {
                        valid.Add(validated);
                    }
                }
                if (valid.Any())
                {
                    // The valid rows are created in one batch, and each creation result is matched
                    // back to its sheet row by RowNumber, so row numbers must be unique.
                    var created = await CreateBulkImportTasksAsync(orgId, valid, context);
                    foreach (var c in created)
                    {
                        var source = rows.First(r => r.RowNumber == c.RowNumber);
                        var warnings = valid.First(v => v.RowNumber == c.RowNumber).Warnings;
                        // A creation error wins. Otherwise the row's warnings are joined with
                        // spaces, giving an empty message when there are none.
                        results.Add(ImportResult(source, c.TaskUid, c.ErrorMessage ?? string.Join(" ", warnings)));
                    }
                }
                // Failed rows were added first, so sorting restores sheet order.
                results = results.OrderBy(r => r.RowNumber).ToList();
                // Success means the row got a UID. Failures are the rest of the rows: 10 rows with
                // 3 invalid and 7 created gives 7 and 3.
                int successCount = results.Count(r => !string.IsNullOrEmpty(r.TaskUid));
                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    Results = results,
                    Summary = new TaskBulkImportSummaryDTO { TotalRows = rows.Count, SuccessCount = successCount, FailureCount = rows.Count - successCount }
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "ImportTasksFromExcel");
            }
            return response;
        }

        /// <summary>
        /// The result repeats the row's raw cell values, plus the UID and the message.
        /// </summary>
        private static TaskBulkImportResultDTO ImportResult(TaskBulkImportRowDTO row, string taskUid, string message)
        {
            return new TaskBulkImportResultDTO
            {
                RowNumber = row.RowNumber, Site = row.Site, TaskCategory = row.TaskCategory, TaskDescription = row.TaskDescription,
                DueDate = row.DueDate, Priority = row.Priority, AssignedTo = row.AssignedTo, ChecklistValues = row.ChecklistValues,
                TaskUid = taskUid, Message = message
            };
        }

        /// <summary>
        /// A blank custom name falls back to "Task".
        /// </summary>
        private string TaskModuleCustomName(int orgId)
        {
            var name = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName(orgId, "Tasks");
            return string.IsNullOrWhiteSpace(name) ? "Task" : name.Trim();
        }

        /// <summary>The columns an import sheet must have, the module's own name in two of them.</summary>
        private static IEnumerable<string> GetTaskBulkImportHeaders(string taskModuleCustomName)
        {
            // The order here is the template's column order. With "Task", the second header is
            // "Task Category".
            return new[]
            {
                "Site",
                string.Format("{0} Category", taskModuleCustomName),
                string.Format("{0} Description", taskModuleCustomName),
                "Due Date",
                "Priority",
                "Assigned To"
            };
        }

        /// <summary>A cell's text; dates as yyyy-MM-dd, numbers invariant, formulas by their cached value.</summary>
        private static string GetCellText(ICell cell)
        {
            if (cell == null) return string.Empty;
            // Formula cells use their cached result type, so a formula that shows a date still
            // reads as a date.
            var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            switch (type)
            {
                case CellType.Numeric:
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        return cell.DateCellValue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    // Numbers use the invariant culture: 42 gives "42" and 3.5 gives "3.5".
                    // Booleans give "True" or "False", and blank or error cells give an empty
                    // string.
                    return cell.NumericCellValue.ToString(CultureInfo.InvariantCulture);
                case CellType.Boolean:
                    return cell.BooleanCellValue.ToString();
                case CellType.String:
                    return cell.StringCellValue?.Trim() ?? string.Empty;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// A row counts as blank only when all six cells are blank and it has no checklist values.
        /// </summary>
        private static bool IsBlankImportRow(TaskBulkImportRowDTO row)
        {
            return string.IsNullOrWhiteSpace(row.Site) && string.IsNullOrWhiteSpace(row.TaskCategory)
                && string.IsNullOrWhiteSpace(row.TaskDescription) && string.IsNullOrWhiteSpace(row.DueDate)
                && string.IsNullOrWhiteSpace(row.Priority) && string.IsNullOrWhiteSpace(row.AssignedTo)
                && (row.ChecklistValues == null || !row.ChecklistValues.Any());
        }

        /// <summary>
        /// Comma-separated emails or display names to user ids; unknown entries are named in the
        /// message.
        /// </summary>
        private static List<int> ResolveTaskImportAssignees(string assignedTo, List<UserDBO> users, out string message)
        {
            var ids = new List<int>();
            var unknown = new List<string>();
            // assignedTo must not be null. Entries split on commas or semicolons and match an
            // email or display name, ignoring case, taking the first user found. Example: "UserA,
            // UserB; Nobody" with the first two known gives their two ids and "Assignee not found:
            // Nobody.".
            foreach (var entry in assignedTo.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).Where(e => e.Length > 0))
            {
                var user = (users ?? new List<UserDBO>()).FirstOrDefault(u =>
                    string.Equals(u.Email, entry, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(u.DisplayName, entry, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                    unknown.Add(entry);
                else if (user.Id.HasValue && !ids.Contains(user.Id.Value))
                    ids.Add(user.Id.Value);
            }
            message = unknown.Any() ? "Assignee not found: " + string.Join(", ", unknown) + "." : null;
            return ids;
        }

        /// <summary>
        /// The row's checklist values matched to the category's questions by question text;
        /// multiple-choice values matched to option labels, unknown ones noted as warnings.
        /// </summary>
        private List<TaskBulkImportChecklistAnswerDTO> ResolveTaskImportChecklistAnswers(TaskBulkImportRowDTO row, int categoryId, BulkImportContext context, List<string> warnings)
        {
            var answers = new List<TaskBulkImportChecklistAnswerDTO>();
            // A row with no checklist values gets no answers.
            if (row.ChecklistValues == null || !row.ChecklistValues.Any()) return answers;
            foreach (var checklist in GetImportChecklists(categoryId, context))
            {
                // Questions are looked up by trimmed text in the row's values; questions without a
                // value are skipped.
                if (checklist.Question == null || !row.ChecklistValues.TryGetValue(checklist.Question.Trim(), out var value)) continue;
                var answer = new TaskBulkImportChecklistAnswerDTO { ChecklistId = checklist.ChecklistId };
                if (checklist.QuestionType == QuestionType.MCQ)
                {
                    var options = GetImportChecklistOptions(checklist.ChecklistId, context);
                    // Multiple-choice values split on commas and match option labels ignoring
                    // case. Unknown labels add a warning, and a question with no matched option
                    // gives no answer.
                    foreach (var label in value.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0))
                    {
                        var option = options.FirstOrDefault(o => string.Equals(o.OptionLabel, label, StringComparison.OrdinalIgnoreCase));
                        if (option == null)
                            warnings.Add(string.Format("Option '{0}' not found for '{1}'.", label, checklist.Question));
                        else
                            answer.OptionIds.Add(option.OptionId);
                    }
                    if (!answer.OptionIds.Any()) continue;
                }
                else
                {
                    answer.TextValue = value;
                }
                answers.Add(answer);
            }
            return answers;
        }

        /// <summary>One response per answered checklist of each created task, and its answers.</summary>
        private async Task InsertBulkImportChecklistAnswersAsync(List<TaskBulkImportValidatedRowDTO> rows, List<TaskBulkImportCreateResultDTO> results,
            int currentUserId, DateTime now, MySqlTransaction transaction)
        {
            // Only rows whose task was created (TaskId above 0) get answers. ToDictionary needs
            // unique row numbers.
            var taskIdByRow = results.Where(r => r.TaskId > 0).ToDictionary(r => r.RowNumber, r => r.TaskId);
            var responses = new List<TaskChecklistResponseDBO>();
            foreach (var row in rows.Where(r => taskIdByRow.ContainsKey(r.RowNumber)))
            {
                // One response row per answered checklist per task.
                responses.AddRange(row.ChecklistAnswers.Select(a => new TaskChecklistResponseDBO
                {
                    TaskId = taskIdByRow[row.RowNumber],
                    ChecklistId = a.ChecklistId,
                    CreatedBy = currentUserId,
                    CreatedOn = now,
                    ModifiedBy = currentUserId,
                    ModifiedOn = now
                }));
            }
            if (!responses.Any()) return;
            await _repo.BulkInsertChecklistResponsesAsync(responses, transaction);

            // The stored responses are read back by task id to learn their ids, then matched by
            // task and checklist; an answer with no match is skipped.
            var stored = await _repo.GetChecklistResponsesByTaskIds(taskIdByRow.Values.ToList());
            var answers = new List<TaskChecklistResponseAnswerDBO>();
            foreach (var row in rows.Where(r => taskIdByRow.ContainsKey(r.RowNumber)))
            {
                foreach (var a in row.ChecklistAnswers)
                {
                    var response = stored.FirstOrDefault(s => s.TaskId == taskIdByRow[row.RowNumber] && s.ChecklistId == a.ChecklistId);
                    if (response == null) continue;
                    // A multiple-choice answer gives one answer row per option; any other answer
                    // gives one text row.
                    if (a.OptionIds.Any())
                    {
                        answers.AddRange(a.OptionIds.Select(optionId => new TaskChecklistResponseAnswerDBO
                        {
                            ResponseId = response.Id, OptionId = optionId, CreatedBy = currentUserId, CreatedOn = now, ModifiedBy = currentUserId, ModifiedOn = now
                        }));
                    }
                    else
                    {
                        answers.Add(new TaskChecklistResponseAnswerDBO
                        {
                            ResponseId = response.Id, TextValue = a.TextValue, CreatedBy = currentUserId, CreatedOn = now, ModifiedBy = currentUserId, ModifiedOn = now
                        });
                    }
                }
            }
            if (answers.Any())
            {
                await _repo.BulkInsertChecklistResponseAnswersAsync(answers, transaction);
            }
        }

        /// <summary>The task as a PDF (ExportTaskPDFHelper), saved in EXPORTS_FOLDER; returns its path.</summary>
        public async Task<BaseResponse> ExportTaskPDF(int orgId, int taskId)
        {
            // Any non-success answer from the lookup, such as 404, is returned unchanged.
            var response = await GetTaskByTaskId(orgId, taskId);
            if (response.Status != ResponseStatus.Success) return response;
            var pdfResponse = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The cast relies on GetTaskByTaskId putting the TaskByIdDTO in Data.
                var task = (TaskByIdDTO)response.Data;
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                string relativePath = Path.Combine(ConfigurationManager.AppSettings["EXPORTS_FOLDER"] ?? "Exports",
                    "Task_" + (task.TaskUid ?? taskId.ToString()).Replace('/', '_') + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".pdf");
                string fullPath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                // A missing organisation means an empty banner.
                ExportTaskPDFHelper.ExportTaskPDF(task, organisation?.OrganisationBanner ?? string.Empty, fullPath, TaskModuleCustomName(orgId));
                pdfResponse.Status = ResponseStatus.Success;
                pdfResponse.Data = new { FilePath = relativePath.Replace('\\', '/') };
            }
            catch (Exception ex)
            {
                pdfResponse.Status = ResponseStatus.Error;
                pdfResponse.Message = "An unexpected error occurred.";
                LogError(ex, null, "ExportTaskPDF");
            }
            return pdfResponse;
        }

        #endregion

        /// <summary>
        /// Tasks raised from a record (entity and module) grouped by the record's section.
        /// </summary>
        public async Task<BaseResponse> GetTasksGroupedBySection(int orgId, int entityId, int moduleId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var rows = await _repo.GetTasksByEntityAndModule(orgId, entityId, moduleId);
                response.Status = ResponseStatus.Success;
                // Rows are grouped by section id; the groups follow the order in which each
                // section first appears in the rows.
                response.Data = rows.GroupBy(r => r.SectionId)
                    .Select(g => new EntityTaskSectionGroupDbo { SectionId = g.Key, TaskIds = g.Select(r => r.TaskId).ToList() })
                    .ToList();
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetTasksGroupedBySection");
            }
            return response;
        }

        /// <summary>Logs the change through AuditLogHelper under the current user.</summary>
        private async Task LogAuditAsync(int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType,
            object oldValueObj, object newValueObj, string remarks = null)
        {
            // The user's name is looked up on every call and passed with the id to the audit
            // helper.
            int userId = _currentUserDetails.CurentUserId;
            string userName = new UsersRepo(_conn).GetUserNameById(userId);
            await _auditLogHelper.LogAuditAsync(entityId, entityType, changeType, oldValueObj, newValueObj,
                new AuditLogUser(userId, userName));
        }
    }
}

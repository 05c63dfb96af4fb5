/*
 * Creates sub tasks under a parent task, and also handles the related uploads, notifications and
 * dashboard counts. GenerateTaskByParentTask takes one freshly generated UID and derives a run of
 * task UIDs from it. It picks each sub task's status and assignees, then bulk inserts the tasks
 * inside the caller's MySQL transaction. It uses the returned IDs to insert assignees, re-point
 * attachments, copy parent data and write one audit entry per sub task. InsertTaskToTempTable
 * stages the same kind of input in a temporary table, UploadTaskAttachments saves files from the
 * current HTTP request and records them against tasks or temporary tasks, and the notification
 * methods push events to NSQ through the shared _repo, _currentUserDetails and connection fields.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;


namespace IncidentReporter.API.BLL
{
        public partial class TaskBLL : BaseBLL
        {


                /// <summary>
                /// Builds one sub task per entry of subTasks, in list order, and writes everything
                /// through the given transaction, so the caller decides whether to commit or roll
                /// back. The parent must already have an Id, because it becomes each row's
                /// ParentTaskId and the source for the copy steps. The inserted sub task IDs are
                /// left on parentTask.InsertedTaskIds for the caller, and the entries in subTasks
                /// may have their DueDate changed in place.
                /// </summary>
                public async Task GenerateTaskByParentTask(TasksDBO parentTask, List<TaskDetailsDTO> subTasks, TaskShortCodesDTO shortCodes, MySql.Data.MySqlClient.MySqlTransaction transaction)
                {
                        // Rows are kept in the same order as subTasks, and the later loops find
                        // each row's inserted ID by its TaskUid.
                        var tasksToCreate = new List<TasksDBO>();
                        // Only one UID is generated here; its numeric tail becomes the first
                        // serial of the whole sub task run.
                        string parentTaskUid = await GenerateTaskUidAsync(parentTask.OrganisationId, shortCodes);

                // Splits the UID at its last slash, so a hypothetical "A/B/00042" gives prefix
                // "A/B" and serial 42. A UID with no slash makes LastIndexOf return -1 and
                // Substring throw, and a non-numeric tail makes int.Parse throw.
                int lastSlashIndex = parentTaskUid.LastIndexOf("/");
                        string basePrefix = parentTaskUid.Substring(0, lastSlashIndex);
                        int startingSerial = int.Parse(parentTaskUid.Substring(lastSlashIndex + 1));

                        // Get status IDs for Open and Assigned
                        string assignedStatusName = "Assigned";
                        string openStatusName = "Open";

                        // Status IDs are looked up by name for the organisation. A missing status
                        // gives null, and a null or non-positive ID falls back to the parent's own
                        // status in the loop below.
                        var assignedStatusId = _repo.GetTaskStatusByName(parentTask.OrganisationId, assignedStatusName)?.Id;
                        var openStatusId = _repo.GetTaskStatusByName(parentTask.OrganisationId, openStatusName)?.Id;


                        List<int> auditRoleIds = new List<int>();
                        int? auditAutoAssignUserId = null;

                        // Audit auto-assignment applies only when the parent task has an AuditId.
                        // The chosen user is the first one the repository finds at the parent's
                        // site holding any of the configured roles, and it stays null when none is
                        // found.
                        if (parentTask.AuditId.HasValue)
                        {
                                auditRoleIds = await GetAutoAssignAuditTaskRoleIdsAsync(parentTask.OrganisationId);
                                auditAutoAssignUserId = await _repo.GetFirstUserIdByRolesInSiteAsync(parentTask.OrganisationId,parentTask.SiteId,auditRoleIds);
                        }


                        for (int i = 0; i < subTasks.Count; i++)
                        {
                                var s = subTasks[i];

                                // Serials count up from the generated one: with starting serial 42
                                // the first three sub tasks get "A/B/00042", "A/B/00043" and
                                // "A/B/00044". D5 pads to five digits but does not cut longer
                                // numbers.
                                string subTaskUid = $"{basePrefix}/{(startingSerial + i):D5}";

                                int taskStatus = parentTask.TaskStatus; // default

                                // A sub task missing a due date, a positive priority or assignees
                                // starts as Open; a complete one starts as Assigned.
                                if (HasInvalidChildTasks(s))
                                {
                                        taskStatus = (openStatusId != null && openStatusId > 0) ? openStatusId.Value : parentTask.TaskStatus;
                                }
                                else
                                {
                                        taskStatus = (assignedStatusId != null && assignedStatusId > 0) ? assignedStatusId.Value : parentTask.TaskStatus;
                                }

                                // An audit auto-assign user forces Assigned even for incomplete
                                // sub tasks. Without an Assigned status the parent's status is
                                // used.
                                if (auditAutoAssignUserId != null)
                                {
                                        taskStatus = (assignedStatusId != null && assignedStatusId > 0) ? assignedStatusId.Value : parentTask.TaskStatus;//Get Assigned Status Id
                                }

                                // A missing or past due date is raised to the current UTC time.
                                // The change is written back onto the input entry as well as onto
                                // the new row.
                                var now = DateTime.UtcNow;
                                if (s.DueDate == null || s.DueDate < now)
                                {
                                        s.DueDate = now;
                                }

                                // Organisation, site, company, title and category come from the
                                // parent, while description, priority and due date come from the
                                // sub task entry. CreatedOn keeps the parent's creation time
                                // unless that is the default value.
                                var taskToCreate = new TasksDBO
                                {
                                        OrganisationId = parentTask.OrganisationId,
                                        SiteId = parentTask.SiteId,
                                        CompanyId = parentTask.CompanyId,

                                        DueDate = s.DueDate,
                                        Priority = s.Priority,

                                        TaskTitle = parentTask.TaskTitle,

                                        TaskDescription = s.TaskDescription,
                                        TaskStatus = taskStatus,
                                        CreatedBy = _currentUserDetails.CurentUserId,
                                        CreatedOn = parentTask.CreatedOn != default ? parentTask.CreatedOn : DateTime.UtcNow,
                                        ModifiedBy = _currentUserDetails.CurentUserId,
                                        ModifiedOn = DateTime.UtcNow,
                                        Status = RecordStatus.Active,
                                        TaskCategoryId = parentTask.TaskCategoryId,

                                        TaskUid = subTaskUid,
                                        ParentTaskId = parentTask.Id,
                                };

                                // Set AssigneeIds if required
                                if (s.AssigneeIds?.Any() == true)
                                {
                                        // Explicit assignees take precedence. The audit user is
                                        // used only when the entry lists none, and without either
                                        // the row gets no assignees.
                                        taskToCreate.AssigneeIds = s.AssigneeIds;
                                }
                                else if (auditAutoAssignUserId != null)
                                {
                                        taskToCreate.AssigneeIds = new List<int> { auditAutoAssignUserId.Value };
                                }

                                // Set Attachments
                                taskToCreate.Attachments = s.Attachments ?? null;

                                tasksToCreate.Add(taskToCreate);
                        }

                        // Bulk create sub tasks first
                        var insertResults = (await _repo.BulkCreateTask(tasksToCreate, transaction));
                        // IDs are recorded in the order the repository returns the inserted rows.
                        parentTask.InsertedTaskIds = insertResults.Select(t => t.Id).ToList();

                        // Maps each inserted TaskUid to its new ID, and ToDictionary throws if two
                        // returned rows share a UID. A row whose UID is not in the map gets no
                        // assignee rows and no attachment mapping.
                        var insertedMap = insertResults.ToDictionary(x => x.TaskUid, x => x.Id);
                        var allAssignees = new List<TaskAssigneeDBO>();

                        List<IncidentHistoryAttachmentDBO> attachmentToUpdate = new List<IncidentHistoryAttachmentDBO>();

                        foreach (TasksDBO task in tasksToCreate)
                        {
                                if (insertedMap.TryGetValue(task.TaskUid, out var taskId))
                                {
                                        if (task.AssigneeIds?.Any() == true)
                                        {
                                                // Assignee rows need the new task IDs, which is why
                                                // they are built only after the bulk task insert.
                                                allAssignees.AddRange(task.AssigneeIds.Select(userId => new TaskAssigneeDBO
                                                {
                                                        OrganisationId = task.OrganisationId,
                                                        TaskId = taskId,
                                                        UserId = userId,
                                                        CreatedBy = _currentUserDetails.CurentUserId,
                                                        CreatedOn = DateTime.UtcNow,
                                                        ModifiedBy = _currentUserDetails.CurentUserId,
                                                        ModifiedOn = DateTime.UtcNow,
                                                        Status = (int)RecordStatus.Active
                                                }));
                                        }

                                        // Update attachment entity mapping here
                                        if (task.Attachments != null && task.Attachments.Any())
                                        {
                                                // Each attachment keeps its existing Id and is
                                                // re-pointed at the new task through EntityType
                                                // Tasks and the new EntityId. The bulk update below
                                                // applies this change to the stored rows.
                                                attachmentToUpdate.AddRange(task.Attachments.Select(a => new IncidentHistoryAttachmentDBO
                                                {
                                                        Id = a.Id,
                                                        EntityType = EntityType.Tasks,
                                                        EntityId = taskId,
                                                        AttachmentTypeName = a.AttachmentTypeName,
                                                        Path = a.Path
                                                }));
                                        }
                                }
                        }

                        // Bulk assignees insert after all tasks are created
                        if (allAssignees.Any())
                        {
                                // Assignee insertion is skipped when no task has assignees, while
                                // the attachment update below runs even with an empty list.
                                await _repo.BulkInsertTaskAssigneesAsync(allAssignees, transaction);
                        }

                        List<int> subTaskIds = insertResults.Select(t => t.Id).ToList();

                        await _repo.BulkUpdateTaskAttachmentsAsync(attachmentToUpdate, transaction);
                        // Each copy step reads from the parent task and writes to every new sub
                        // task in the same transaction, so these calls can only run after the
                        // tasks exist.
                        await CopyAssetsToSubTasksAsync(parentTask.Id, subTaskIds, transaction);
                        await CopyAttachmentsToSubTasksAsync(parentTask.Id, subTaskIds, transaction);
                        await CopyTaskChecklistData(parentTask.Id, subTaskIds, transaction);
                        await CopyTaskAssociateModules(parentTask.Id, subTaskIds, transaction);

                        OrganisationRepo _organisation = new OrganisationRepo(_conn);
                        // The organisation's time zone is read once and reused for every sub
                        // task's audit entry.
                        string timeZone = _organisation.GetTimeZoneByOrgId(parentTask.OrganisationId);

                        foreach (var id in subTaskIds)
                        {
                                // Audit entries are written one task at a time, after all inserts
                                // and copies, so each reads a sub task that already has its
                                // assignees and status.
                                await AuditLogCreateTaskComment(id, parentTask.OrganisationId, timeZone);
                        }
                }


                /// <summary>
                ///  Create Audit Log for Task
                /// </summary>
                private async Task AuditLogCreateTaskComment(int taskId, int orgId, string timeZoneByOrgId)
                {
                        // The repository DTO supplies display fields such as site name, company
                        // name and category rather than raw IDs.
                        var taskDetails = new AuditLogTaskDTO();
                        AuditLogTaskDTO _taskDetails = await _repo.GetAuditLogTaskDetails(taskId, orgId);

                        taskDetails = _taskDetails;


                        var dueDate = string.Empty;
                        // The due date arrives as a string. A parseable value is converted to the
                        // organisation's local time and formatted as day, abbreviated month name
                        // and four-digit year, while an unparseable one is logged as a warning and
                        // left empty.
                        if (!string.IsNullOrWhiteSpace(taskDetails.DueDate))
                        {
                                if (DateTime.TryParse(taskDetails.DueDate, out DateTime parsedDate))
                                {
                                        parsedDate = TimeConverter.LocalTime(parsedDate, timeZoneByOrgId);
                                        dueDate = parsedDate.ToString("dd-MMM-yyyy");
                                }
                                else
                                {
                                        _logger.Warn($"Invalid DueDate format for task audit log. TaskId: {taskId}, Value: {taskDetails.DueDate}");
                                }
                        }
                        else
                        {
                                dueDate = string.Empty;
                        }

                        // Only the listed fields are copied into a fresh DTO, so anything else the
                        // repository returned stays out of the audit record.
                        var auditLogTaskDTO = new AuditLogTaskDTO()
                        {
                                SiteName = taskDetails.SiteName,
                                CompanyName = taskDetails.CompanyName,
                                TaskCategory = taskDetails.TaskCategory,
                                TaskDescription = taskDetails.TaskDescription,
                                TaskStatus = taskDetails.TaskStatus,
                                DueDate = dueDate,
                                Priority = taskDetails.Priority,
                                TaskAssignees = taskDetails.TaskAssignees,
                        };
                        // Recorded as a Created change with no old value, since the task did not
                        // exist before this call.
                        await LogAuditAsync(
                                entityId: taskId,
                                entityType: AuditLogEntityType.Task,
                                changeType: AuditLogChangeType.Created,
                                oldValueObj: null,
                                newValueObj: auditLogTaskDTO,
                                remarks: null
                        );
                }

                /// <summary>
                /// Stages sub task entries in a temporary table inside the caller's transaction,
                /// one row per entry in taskDetails. Unlike GenerateTaskByParentTask, it sets no
                /// status, UID or attachments and stores due dates exactly as given. All rows share
                /// one timestamp taken at the start.
                /// </summary>
                private async Task InsertTaskToTempTable(TasksDBO parentTask, List<TaskDetailsDTO> taskDetails, MySql.Data.MySqlClient.MySqlTransaction transaction)
                {
                        int currentUser = _currentUserDetails.CurentUserId;
                        var now = DateTime.UtcNow;

                        // Assignee IDs are stored as one comma-separated string, so [3, 7] becomes
                        // "3,7". A null list stays null and an empty list gives an empty string.
                        var tasksToCreate = taskDetails.Select(detail => new TasksTemporaryDBO
                        {
                                ParentTaskId = parentTask.Id,
                                OrganisationId = parentTask.OrganisationId,

                                TaskDescription = detail.TaskDescription,
                                Priority = detail.Priority,
                                DueDate = detail.DueDate,
                                Assignees = detail.AssigneeIds != null ? string.Join(",", detail.AssigneeIds) : null,

                                CreatedBy = currentUser,
                                ModifiedBy = currentUser,
                                CreatedOn = now,
                                ModifiedOn = now,
                                Status = RecordStatus.Active
                        }).ToList();

                        var insertResults = await _repo.BulkInsertTemporaryTasksAsync(tasksToCreate, transaction);
                        // The new temporary task IDs are left on the parent for the caller.
                        parentTask.InsertedTempTaskIds = insertResults.Select(t => t.Id).ToList();
                }


                /// <summary>
                /// Reads a multipart request whose form field "Request" holds a JSON list of
                /// entries, where each entry's FileIndexes point into the request's uploaded files.
                /// Each referenced file is checked, saved under the configured task attachments
                /// folder and recorded against the entry's TaskId. Data lists the saved relative
                /// paths in processing order. The response starts as Fail, so every early return
                /// reports failure.
                /// </summary>
                public async Task<BaseResponse> UploadTaskAttachments(int orgId)
                {
                        BaseResponse response = new BaseResponse(ResponseStatus.Fail);
                        List<string> FilePaths = new List<string>();
                        try
                        {
                                string requestJson = HttpContext.Current.Request.Form["Request"];
                                if (string.IsNullOrWhiteSpace(requestJson))
                                {
                                        response.Message = "Invalid request: missing Request Json.";
                                        response.HttpStatusCode = 400;
                                        return response;
                                }

                                List<TaskAttachmentsDBO> requestModels;
                                try
                                {
                                        // Malformed JSON gives a 400 and its exception is
                                        // discarded. A body of "null" deserialises to null and
                                        // reaches the outer catch when the loop enumerates it.
                                        requestModels = JsonConvert.DeserializeObject<List<TaskAttachmentsDBO>>(requestJson);
                                }
                                catch
                                {
                                        response.Message = "Invalid JSON format";
                                        response.HttpStatusCode = 400;
                                        return response;
                                }

                                OrganisationRepo repo = new OrganisationRepo(_conn);
                                // The organisation settings supply the size limits that
                                // ValidateFileSize checks each file against.
                                var settings = await repo.GetOrganisationSettings(orgId);

                                var attachmentsToInsert = new List<IncidentHistoryAttachmentDBO>();
                                foreach (var request in requestModels)
                                {
                                        // Entries without file indexes are skipped rather than
                                        // rejected.
                                        if (request.FileIndexes == null || request.FileIndexes.Count == 0)
                                                continue;

                                        foreach (int index in request.FileIndexes)
                                        {
                                                // Indexes must fall inside the uploaded file
                                                // collection: with three files, 0 to 2 are accepted
                                                // and 3 stops the request. An index listed by
                                                // several entries is saved once for each entry.
                                                if (index < 0 || index >= HttpContext.Current.Request.Files.Count)
                                                {
                                                        response.Message = "Upload request contains invalid attachment.";
                                                        return response;
                                                }
                                                Helpers.Attachment attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[index]);
                                                // A file whose attachment type cannot be determined
                                                // stops the whole request.
                                                if (attachment == null || attachment.AttachmentType == null)
                                                {
                                                        response.Message = "Upload request contains invalid attachment.";
                                                        return response;
                                                }

                                                // Validate file size using centralized method
                                                bool withinLimit = AttachmentsHelper.ValidateFileSize(
                                                        attachment.AttachmentType.Value,
                                                        attachment.FileSize,
                                                        settings);

                                                // The limit depends on both the attachment type and
                                                // the organisation's settings.
                                                if (!withinLimit)
                                                {
                                                        response.Message = "File size exceeds the allowed limit";
                                                        return response;
                                                }

                                                string taskAttachmentsPath = ConfigurationManager.AppSettings["TASK_ATTACHMENTS_FOLDER"];
                                                // Each file is written before any row is recorded,
                                                // and rows are inserted only after every referenced
                                                // file has passed. Any failed file therefore means
                                                // no rows for the whole request.
                                                attachment.RelativePath = AttachmentsHelper.SaveAttachment(attachment, taskAttachmentsPath, orgId);
                                                if (String.IsNullOrWhiteSpace(attachment.RelativePath))
                                                {
                                                        response.Message = "Attachment Path Cannot be null.";
                                                        return response;
                                                }

                                                // IsTempTask decides whether TaskId refers to a
                                                // temporary task row or to a real task.
                                                attachmentsToInsert.Add(new IncidentHistoryAttachmentDBO
                                                {
                                                        AttachmentTypeName = attachment.AttachmentType.ToString(),
                                                        Path = attachment.RelativePath,
                                                        EntityType = request.IsTempTask ? EntityType.TempTasks : EntityType.Tasks,
                                                        EntityId = request.TaskId,
                                                        Created = DateTime.UtcNow,
                                                        CreatedBy = _currentUserDetails.CurentUserId,
                                                        FileName = attachment.FileName
                                                });

                                                FilePaths.Add(attachment.RelativePath);
                                        }
                                }
                                //insert into incident attachement table now
                                if (attachmentsToInsert.Count > 0)
                                {
                                        // The rows go through a new incidents repository built
                                        // from the connection string, with no transaction. This
                                        // local _repo hides the class field inside the block.
                                        IncidentsRepo _repo = new IncidentsRepo(_connectionString);
                                        _repo.InsertIncidentHistoryAttachments(attachmentsToInsert);
                                }

                                response.Status = ResponseStatus.Success;
                                response.Data = new { Paths = FilePaths };
                        }
                        catch (Exception e)
                        {
                                // Any exception, including those from saving files or from the
                                // insert, yields Error status with a generic message and is
                                // logged.
                                response.Status = ResponseStatus.Error;
                                response.Message = "An unexpected error occurred.";
                                LogError(e);
                        }

                        return response;
                }

                /// <summary>
                /// Treats a sub task entry as incomplete when it is null, lacks a due date or
                /// priority, has a priority of zero or less, or lists no assignees. A null Priority
                /// is caught by the string check, because comparing null with 0 gives false.
                /// Priority 2 with a due date and assignees [5] returns false.
                /// </summary>
                private bool HasInvalidChildTasks(TaskDetailsDTO taskDetails)
                {
                        if (taskDetails == null)
                                return true;

                        if (string.IsNullOrWhiteSpace(taskDetails.DueDate?.ToString()) ||
                            string.IsNullOrWhiteSpace(taskDetails.Priority?.ToString()) ||
                            taskDetails.Priority <= 0)
                                return true;

                        if (taskDetails.AssigneeIds == null || !taskDetails.AssigneeIds.Any())
                                return true;

                        return false;
                }

                /// <summary>
                /// Pushes a TASK_CREATE event for each found task that has assignees. The event
                /// carries the assignees, organisation, task, first matching section ID (null when
                /// none) and the source activity ID when set. Tasks without assignees produce no
                /// event.
                /// </summary>
                public async Task BulkSendTaskAssigneeNotifications(List<int> taskIds, int orgId)
                {
                        var tasks = await _repo.GetTaskDetailsByTaskIds(taskIds, orgId);

                        var taskSections = await _repo.BulkGetTaskSectionsByTaskIdAndOrgIdAsync(taskIds, orgId);

                        foreach (var taskDetails in tasks)
                        {
                                // Sections come from one bulk query and are matched per task here;
                                // only the first match is sent.
                                var sectionTask = taskSections.Where(x => x.TaskId == taskDetails.Id).FirstOrDefault();

                                if (taskDetails.AssigneeIds != null && taskDetails.AssigneeIds.Any())
                                {
                                        var notificationObj = new IncidentReporter.DAL.Models.Event(API.Models.Events.TASK_CREATE.ToString());
                                        notificationObj.Add("Assignees", taskDetails.AssigneeIds);
                                        notificationObj.Add("OrgId", orgId);
                                        notificationObj.Add("TaskId", taskDetails.Id);
                                        notificationObj.Add("TaskSectionId", sectionTask?.TaskSectionId);
                                        if (taskDetails.SourceActivityId.HasValue)
                                                notificationObj.Add("SourceActivityId", taskDetails.SourceActivityId.Value);
                                        LogInfo("Pushing Task Assignee Notification object to NSQ", notificationObj, "BulkSendTaskAssigneeNotifications");

                                        // The push runs on a thread pool task that is not awaited.
                                        // The method can return before it finishes, and its
                                        // exceptions do not reach the caller.
                                        System.Threading.Tasks.Task.Run(() => NsqHelper.AddToNSQ(notificationObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true));
                                }
                        }
                }


                /// <summary>
                /// Maps a status name to a notification by exact, case-sensitive match. Resolved
                /// sends validation level 1, Validated sends level 2, Rejected sends the rejection
                /// event, Open may send the EHS event, and any other value sends nothing. The
                /// pushes in this method run synchronously.
                /// </summary>
                public void SendTaskStatusUpdateEmail(int taskId, string taskStatus, int orgId)
                {
                        if (taskStatus == "Resolved")
                        {
                                var notificationObj = new IncidentReporter.DAL.Models.Event(API.Models.Events.TASK_CLOSURE_NOTIFICATION_VALIDATION_1.ToString());
                                notificationObj.Add("TaskId", taskId);
                                notificationObj.Add("OrgId", orgId);
                                LogInfo("Pushing Task Closure Validation Level 1 Notification object to NSQ", null, "SendTaskStatusUpdateEmail");
                                LogInfo("NotificationObject: {@Object}", notificationObj, "SendTaskStatusUpdateEmail");
                                NsqHelper.AddToNSQ(notificationObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                        }

                        else if (taskStatus == "Validated")
                        {
                                var notificationObj = new IncidentReporter.DAL.Models.Event(API.Models.Events.TASK_CLOSURE_NOTIFICATION_VALIDATION_2.ToString());
                                notificationObj.Add("TaskId", taskId);
                                notificationObj.Add("OrgId", orgId);
                                LogInfo("Pushing Task Closure Validation Level 2 Notification object to NSQ", null, "SendTaskStatusUpdateEmail");
                                LogInfo("NotificationObject: {@Object}", notificationObj, "SendTaskStatusUpdateEmail");
                                NsqHelper.AddToNSQ(notificationObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                        }
                        else if (taskStatus == "Rejected")
                        {
                                var notificationObj = new IncidentReporter.DAL.Models.Event(API.Models.Events.TASK_REJECTED_NOTIFICATION.ToString());
                                notificationObj.Add("TaskId", taskId);
                                notificationObj.Add("OrgId", orgId);
                                LogInfo("Pushing Task rejected Notification object to NSQ", null, "SendTaskStatusUpdateEmail");
                                LogInfo("NotificationObject: {@Object}", notificationObj, "SendTaskStatusUpdateEmail");
                                NsqHelper.AddToNSQ(notificationObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                        }


                        else if (taskStatus == "Open")
                        {
                                TaskRepo _taskRepo = new TaskRepo(_conn);

                                List<int> ids = new List<int> { taskId };

                                // Task details are read synchronously by blocking on the async
                                // call, through a new TaskRepo on the shared connection.
                                var taskDetails = _taskRepo.GetTaskDetailsByTaskIds(ids, orgId).GetAwaiter().GetResult();

                                // Starts as true, so a task that is not found counts as having no
                                // assignees and still triggers the notification.
                                bool noAssignees = true;

                                if (taskDetails != null && taskDetails.Count > 0)
                                {
                                        var assigneeIdsStr = taskDetails[0].AssigneeIdsCsv;

                                        if (!string.IsNullOrWhiteSpace(assigneeIdsStr))
                                        {
                                                // Counts the non-blank IDs in the CSV. "4,,9" gives
                                                // 2, while " , " leaves two blank entries and a
                                                // count of 0.
                                                var assigneeIdArray = assigneeIdsStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                                                int count = 0;
                                                for (int i = 0; i < assigneeIdArray.Length; i++)
                                                {
                                                        if (!string.IsNullOrWhiteSpace(assigneeIdArray[i]))
                                                                count++;
                                                }

                                                noAssignees = count == 0;
                                        }
                                }

                                // Only an Open task with no assignees notifies the site EHS.
                                if (noAssignees)
                                {
                                        var notificationObj = new IncidentReporter.DAL.Models.Event(API.Models.Events.TASK_CREATE_EHS_NOTIFICATION.ToString());
                                        notificationObj.Add("TaskId", taskId);
                                        notificationObj.Add("OrgId", orgId);
                                        LogInfo("Pushing Task assignee Notification to site EHS object to NSQ", null, "SendTaskStatusUpdateEmail");
                                        LogInfo("NotificationObject: {@Object}", notificationObj, "SendTaskStatusUpdateEmail");
                                        NsqHelper.AddToNSQ(notificationObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                                }
                        }
                }

                /// <summary>
                /// Fetches all task counts for a given organisation and site, optionally filtered.
                /// </summary>
                public async Task<BaseResponse> GetTaskCounts(int orgId, int siteId, DashboardTaskCountFilters filter)
                {
                        BaseResponse response = new BaseResponse(ResponseStatus.Fail);
                        try
                        {
                            // A null filter becomes an empty one, so counts are unfiltered apart
                            // from whatever ApplyDateFilters adds.
                            if (filter == null)
                                filter = new DashboardTaskCountFilters();

                            var orgRepo = new OrganisationRepo(_conn);
                            string timeZone = orgRepo.GetTimeZoneByOrgId(orgId);
                            // The stored time zone must be a system time zone ID; an unknown ID
                            // throws, and the method then returns Error. ApplyDateFilters receives
                            // that zone and changes the filter in place.
                            TimeZoneInfo orgZone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                            ApplyDateFilters(filter, orgZone);

                            // A module ID replaces any supplied category IDs with the single
                            // "System" category mapped to that module.
                            if (filter.MimetoModuleId.HasValue)
                            {
                                        int categoryId = await _repo.GetTaskCategoryIdByMimetoModuleId(orgId, filter.MimetoModuleId.Value, "System");
                                        filter.CategoryId = new List<int> { categoryId };
                            }

                            var result = await _repo.GetDashboardTasksCounts(
                                            orgId,
                                            siteId,
                                            filter
                                        );

                            response.Status = ResponseStatus.Success;
                            // The counts are returned under Result in the response data.
                            response.Data = new { Result = result };
                        }
                        catch (Exception ex)
                        {
                                response.Status = ResponseStatus.Error;
                                response.Message = "An unexpected error occurred.";
                                LogError(ex);
                        }

                        return response;
                }
        }
}

/*
 * For one audit, finds the tasks linked to it under the "Audit Management" module. Each linked
 * parent task has its temporary subtasks, with their attachments, turned into real child tasks.
 * The parent is then soft-deleted and assignment and status emails are sent for the new children.
 * Every task id gets its own MySQL transaction on the shared `_conn`, so a failure rolls back or
 * logs only that task and the loop moves on. The child tasks' reference numbers are built from
 * organisation, site and category short codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using Audit = IncidentReporter.DAL.Models.TasksDBO;

namespace IncidentReporter.API.BLL
{
    public partial class AuditBLL : BaseBLL
    {
        /// <summary>
        /// All exceptions are logged rather than rethrown, so the returned task completes normally
        /// even when publishing fails, and callers cannot tell the difference.
        /// </summary>
        public async Task PublishAuditAssociatedTask(int auditId, int orgId)
        {
            try
            {
                // The repositories share `_conn`, the connection the per-task transactions are
                // opened on, while `TaskBLL` is built from the connection string and current user
                // details.
                TaskRepo taskRepo = new TaskRepo(_conn);
                TaskBLL taskBll = new TaskBLL(_connectionString, _currentUserDetails);
                TaltetorRepo am = new TaltetorRepo(_conn);

                // This module id scopes the associated-task lookup below to links whose entity is
                // an audit.
                int moduleId = am.GetMimetoModuleIdByModuleName("Audit Management");
                am.GetMimetoModuleIdByModuleName("app-Tasks");
                // The full id list is fetched before any transaction starts, and each id is then
                // processed independently.
                List<int> associatedTaskIds =await taskRepo.GetAssociatedTaskIdsByEntityId(auditId, moduleId);
                foreach (var taskId in associatedTaskIds)
                {
                    // A fresh transaction per task means an exception in one task undoes only that
                    // task's uncommitted work, while tasks published earlier stay committed.
                    using (MySqlTransaction transaction = _conn.BeginTransaction())
                    {
                        // Tracks whether `Commit` already ran, so the catch rolls back only work
                        // that is still pending.
                        bool committed = false;
                        try
                        {
                            // GET PARENT TASK
                            var resultTask = taskRepo.GetTaskByTaskId(orgId, taskId);
                            // Missing tasks and non-parent tasks are skipped; `continue` leaves
                            // the `using` block, which disposes the transaction without a commit.
                            if (resultTask == null || !resultTask.Any())
                                continue;

                            var parentTask = resultTask.First();
                            if (!parentTask.IsParent)
                                continue;

                            // The temporary subtasks of this parent are the source data for the
                            // child tasks created below.
                            parentTask.TempSubTask = await taskRepo.GetTemporarySubTasks(taskId,orgId);

                            //Get Attachments for each task
                            var tempSubTaskIds = parentTask.TempSubTask.Select(x => x.Id).ToList();
                            // One lookup for all subtask ids returns a dictionary keyed by task
                            // id. Subtasks with no entry get an empty list, so no mapped
                            // `Attachments` value is null.
                            var tempAttachmentsDict = taskRepo.GetAttachmentsByTaskIds(tempSubTaskIds, EntityType.TempTasks);
                            foreach (var task in parentTask.TempSubTask)
                            {
                                task.Attachments = tempAttachmentsDict.TryGetValue(task.Id, out var attachments)
                                    ? attachments
                                    : new List<IncidentHistoryAttachmentDBO>();
                            }

                            //PREP DBO TASK
                            var taskDbo = new TasksDBO
                            {
                                Id = taskId,
                                OrganisationId = orgId,
                                SiteId = parentTask.SiteId,
                                DueDate = parentTask.DueDate,
                                Priority = (byte)parentTask.Priority,
                                TaskTitle = parentTask.TaskTitle,
                                TaskDescription = parentTask.TaskDescription,
                                CreatedBy = _currentUserDetails.CurentUserId,
                                CreatedOn = DateTime.UtcNow,
                                ModifiedBy = _currentUserDetails.CurentUserId,
                                ModifiedOn = DateTime.UtcNow,
                                Status = RecordStatus.Active,
                                TaskCategoryId = parentTask.TaskCategoryId,
                            };
                            if (parentTask.TempSubTask != null && parentTask.TempSubTask.Any())
                            {
                                // Each temporary subtask becomes one `TaskDetailsDTO`, so three
                                // temporary subtasks produce three child tasks.
                                taskDbo.TaskDetails = parentTask.TempSubTask.Select(temp => new TaskDetailsDTO
                                {
                                    TaskDescription = temp.TaskDescription,
                                    AssigneeIds = temp.AssigneeIds?.ToList(),
                                    Priority = temp.Priority,
                                    DueDate = temp.DueDate,
                                    Attachments = temp.Attachments
                                }).ToList();
                            }
                            else
                            {
                                // With an empty list the publish block below is skipped, leaving
                                // this parent task unchanged.
                                taskDbo.TaskDetails = new List<TaskDetailsDTO>();
                            }

                            // only temporary subtasks are attached for publish
                            var orgName = await new OrganisationRepo(_conn).GetOrgById(orgId);
                            // A missing location yields a null site short code through `?.`,
                            // whereas `orgName` is dereferenced directly.
                            var location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(taskDbo.OrganisationId, taskDbo.SiteId);
                            // The category short code stays null when the task has no category.
                            var taskCategoryShortCode = default(string);
                            if (taskDbo.TaskCategoryId.HasValue)
                                taskCategoryShortCode = await taskRepo.GetTaskCategoryShortCodeById(orgId, taskDbo.TaskCategoryId.Value);

                            // These short codes are handed to `GenerateTaskByParentTask` as the
                            // reference-number template data.
                            var refNumberTemplateData = new TaskShortCodesDTO
                            {
                                OrganisationShortCode = orgName.OrganisationShortCode,
                                SiteShortCode = location?.SiteShortCode,
                                TaskCategoryShortCode = taskCategoryShortCode
                            };

                            if (taskDbo.TaskDetails != null && taskDbo.TaskDetails.Any())
                            {
                                // The order is: delete temporary tasks, generate children,
                                // soft-delete the parent, then commit. Only the generation and the
                                // soft delete are given the transaction.
                                await taskRepo.DeleteTemporaryTasksAsync(taskId,orgId);
                                // The flag is set on the DBO before generation, so the generated
                                // data carries it.
                                taskDbo.IsChildTaskCreated = true;
                                // Generation fills `taskDbo.InsertedTaskIds`, which both
                                // notification steps below read.
                                await taskBll.GenerateTaskByParentTask(taskDbo, taskDbo.TaskDetails, refNumberTemplateData, transaction);
                                await SoftDeleteTaskById(taskId, orgId, transaction);
                                // The commit comes before any notification, so emails go out only
                                // for subtasks already stored. A failure after it leaves them
                                // stored and the catch does not roll back.
                                transaction.Commit();
                                // Setting this keeps the catch from calling `Rollback` on a
                                // transaction that is already committed.
                                committed = true;


                                //SEND EMAIL FOR TASK ASSIGNMENT
                                if (taskDbo.InsertedTaskIds != null && taskDbo.InsertedTaskIds.Any())
                                {
                                    // Assignment notifications are sent in one bulk call for every
                                    // newly inserted child task.
                                    await taskBll.BulkSendTaskAssigneeNotifications(taskDbo.InsertedTaskIds,orgId);
                                }
                                // SEND EMAIL FOR TASK STATUS UPDATE
                                var resultDict = taskRepo.GetTaskStatusesByIds(orgId, taskDbo.InsertedTaskIds)
                                                         .ToDictionary(r => r.Id, r => r.TaskPastTenseName);

                                // Status names come from a single query, mapped by id, and are
                                // then sent one email per new task.
                                foreach (var insertedTaskId in taskDbo.InsertedTaskIds)
                                {
                                    var taskStatus = resultDict[insertedTaskId];
                                    taskBll.SendTaskStatusUpdateEmail(insertedTaskId, taskStatus, orgId);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error is logged and the loop continues with the next associated
                            // task id.
                            if (!committed) transaction.Rollback();
                            LogError(ex, callerName: $"{nameof(PublishAuditAssociatedTask)}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from setup or from fetching the associated ids, which happen
                // before any per-task transaction exists.
                LogError(ex, callerName: $"{nameof(PublishAuditAssociatedTask)}");
            }
        }
    }
}

/*
 * Publishes the tasks linked to an investigation by turning each parent task's temporary sub-tasks
 * into real child tasks. For each associated task ID the method opens a transaction on the shared
 * connection, loads the task and skips it unless it is a parent. It then builds a TasksDBO that
 * carries the sub-tasks as TaskDetailsDTO entries and gathers organisation, site and category
 * short codes. Next it deletes the temporary sub-tasks, generates the children and soft-deletes
 * the parent, then commits; assignee notifications and status emails follow the commit. Exceptions
 * are logged per task or for the whole run and never rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Data.Common;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Helpers;
using System.Threading.Tasks;
using System.Diagnostics;
using IncidentReporter.API.Models;
using MySql.Data.MySqlClient;
using AngleSharp.Dom;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
namespace IncidentReporter.API.BLL
{
    public partial class IncidentManagementBLL : BaseBLL
    {
        /// <summary>
        /// Awaiting this method never surfaces an exception: failures for a single task are caught
        /// inside the loop, and any others by the outer catch, and both only log.
        /// </summary>
        private async Task PublishInvestigationAssociatedTasks(int investigationId, int orgId)
        {
            // publishMethodStopwatch times the whole run, while singleTaskStopwatch is restarted
            // and reused to time each numbered step.
            var publishMethodStopwatch = Stopwatch.StartNew();
            var singleTaskStopwatch = new Stopwatch();

            _logger.Info($"[PublishInvestigationAssociatedTasks] Started for InvestigationId: {investigationId}, OrgId: {orgId}");

            // One repository and one TaskBLL serve every task in the loop; the repository uses the
            // same _conn on which each per-task transaction is begun.
            var taskRepo = new TaskRepo(_conn);
            var taskBLL = new TaskBLL(_connectionString, _currentUserDetails);
            try
            {
                singleTaskStopwatch.Restart();

                var _taltetorRepo = new TaltetorRepo(_conn);

                // The Incident Management module ID is the key that links tasks to the
                // investigation in the lookup at step 2.
                int incidentManagementMimetoModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Incident Management");
                int taskMimetoModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("app-Tasks");
                singleTaskStopwatch.Stop();
                _logger.Info($"[PublishInvestigationAssociatedTasks] Step 1 - Get module IDs: {singleTaskStopwatch.ElapsedMilliseconds}ms");

                singleTaskStopwatch.Restart();
                // Task IDs are those associated with investigationId under the Incident Management
                // module.
                var taskIds = await taskRepo.GetAssociatedTaskIdsByEntityId(investigationId, incidentManagementMimetoModuleId).ConfigureAwait(false);
                singleTaskStopwatch.Stop();
                _logger.Info($"[PublishInvestigationAssociatedTasks] Step 2 - Get associated task IDs (Count: {taskIds?.Count ?? 0}): {singleTaskStopwatch.ElapsedMilliseconds}ms");

                int processedCount = 0;
                // Each task gets its own transaction, so a failure on one task does not undo tasks
                // already committed in earlier iterations.
                foreach (var taskId in taskIds)
                {
                    processedCount++;
                    var taskProcessingStopwatch = Stopwatch.StartNew();
                    _logger.Info($"[PublishInvestigationAssociatedTasks] Processing Task {processedCount}/{taskIds.Count} - TaskId: {taskId}");

                    using (var transaction = _conn.BeginTransaction())
                    {
                        // Set right after Commit so the catch can tell a failure before the commit
                        // from one during notifications or emails.
                        bool isCommitted = false;
                        try
                        {
                            singleTaskStopwatch.Restart();
                            var resList = taskRepo.GetTaskByTaskId(orgId, taskId);
                            // A missing task leaves the using block without a commit, disposing
                            // the transaction, and the loop moves on to the next ID.
                            if (resList == null || !resList.Any())
                            {
                                _logger.Warn($"[PublishInvestigationAssociatedTasks] Task not found - TaskId: {taskId}");
                                continue;
                            }
                            // Only the first returned row is used as the task's details.
                            var taskRes = resList.First();
                            singleTaskStopwatch.Stop();
                            _logger.Info($"[PublishInvestigationAssociatedTasks] Step 3 - Get task details for TaskId {taskId}: {singleTaskStopwatch.ElapsedMilliseconds}ms");

                            // Check if task is a parent
                            if (taskRes.IsParent)
                            {
                                singleTaskStopwatch.Restart();
                                // Get temporary sub tasks for this task
                                taskRes.TempSubTask = await taskRepo.GetTemporarySubTasks(taskId, orgId).ConfigureAwait(false);// Fetch sub tasks
                                var subTaskIds = taskRes.TempSubTask.Select(x => x.Id).ToList();
                                // Attachments for all sub-tasks are fetched in one call and
                                // returned keyed by task ID.
                                var subTaskAttachments = taskRepo.GetAttachmentsByTaskIds(subTaskIds, EntityType.Task);
                                foreach (var subTask in taskRes.TempSubTask)
                                {
                                    // Sub-tasks with no entry get an empty list; for example, with
                                    // sub-tasks 10 and 11 and attachments only for 10, task 11
                                    // gets an empty list rather than null.
                                    subTask.Attachments = subTaskAttachments.TryGetValue(subTask.Id, out var attachments) ? attachments : new List<IncidentHistoryAttachmentDBO>();
                                }
                                singleTaskStopwatch.Stop();
                                _logger.Info($"[PublishInvestigationAssociatedTasks] Step 4 - Get temporary sub-tasks (Count: {taskRes.TempSubTask?.Count ?? 0}) for TaskId {taskId}: {singleTaskStopwatch.ElapsedMilliseconds}ms");
                            }
                            else
                            {
                                // Non-parent tasks are left unchanged and their transaction is
                                // disposed with no work done.
                                _logger.Info($"[PublishInvestigationAssociatedTasks] Task is not a parent task - TaskId: {taskId}, skipping");
                                continue;
                            }

                            singleTaskStopwatch.Restart();
                            // Build Model Dynamically
                            singleTaskStopwatch.Restart();
                            // The object reuses the parent's Id, takes site, due date, priority,
                            // title, description and category from the stored task, and stamps
                            // creator and modifier as the current user at the current UTC time.
                            var taskObject = new TasksDBO()
                            {
                                Id = taskId,
                                OrganisationId = orgId,
                                SiteId = taskRes.SiteId,
                                DueDate = taskRes.DueDate,
                                Priority = (byte)taskRes.Priority,
                                TaskTitle = taskRes.TaskTitle,
                                TaskDescription = taskRes.TaskDescription,
                                CreatedBy = _currentUserDetails.CurentUserId,
                                CreatedOn = DateTime.UtcNow,
                                ModifiedBy = _currentUserDetails.CurentUserId,
                                ModifiedOn = DateTime.UtcNow,
                                Status = RecordStatus.Active,
                                TaskCategoryId = taskRes.TaskCategoryId
                            };

                            if (taskRes.TempSubTask != null && taskRes.TempSubTask.Any())
                            {
                                // Each temporary sub-task becomes one TaskDetailsDTO; AssigneeIds
                                // is copied into a new list, and a null AssigneeIds stays null.
                                taskObject.TaskDetails = taskRes.TempSubTask.Select(temp => new TaskDetailsDTO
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
                                // An empty list makes the check at step 7 fail, so a parent with
                                // no temporary sub-tasks is neither changed nor committed.
                                taskObject.TaskDetails = new List<TaskDetailsDTO>();
                            }

                            singleTaskStopwatch.Stop();
                            _logger.Info($"[PublishInvestigationAssociatedTasks] Step 5 - Build task object for TaskId {taskId}: {singleTaskStopwatch.ElapsedMilliseconds}ms");

                            singleTaskStopwatch.Restart();
                            // Get short codes
                            var organisationRepo = new OrganisationRepo(_conn);

                            var organisationDetails = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                            // A site that is not found leaves SiteShortCode null through the
                            // null-conditional access below.
                            var siteDetails = new IncidentsRepo(_conn)
                                .GetLocationByOrgIdAndId(taskObject.OrganisationId, taskObject.SiteId);

                            string taskCategoryShortCode = null;
                            // Without a category the category short code stays null and no lookup
                            // is made.
                            if (taskObject.TaskCategoryId != null)
                            {
                                taskCategoryShortCode = await taskRepo.GetTaskCategoryShortCodeById(orgId, taskObject.TaskCategoryId.Value).ConfigureAwait(false);
                            }

                            var taskShortCodes = new TaskShortCodesDTO
                            {
                                OrganisationShortCode = organisationDetails.OrganisationShortCode,
                                SiteShortCode = siteDetails?.SiteShortCode,
                                TaskCategoryShortCode = taskCategoryShortCode
                            };
                            singleTaskStopwatch.Stop();
                            _logger.Info($"[PublishInvestigationAssociatedTasks] Step 6 - Get organization and site details for TaskId {taskId}: {singleTaskStopwatch.ElapsedMilliseconds}ms");

                            singleTaskStopwatch.Restart();
                            // Generate child tasks
                            singleTaskStopwatch.Restart();
                            // When this is false the using block ends without a commit and the
                            // parent task remains as it was.
                            if (taskObject.TaskDetails != null && taskObject.TaskDetails.Any())
                            {
                                // Delete all temporary sub-tasks for this parent task before generating new child tasks
                                await taskRepo.DeleteTemporaryTasksAsync(taskId, orgId).ConfigureAwait(false);
                                // The flag is set on the object before it is passed to
                                // GenerateTaskByParentTask.
                                taskObject.IsChildTaskCreated = true;
                                // Steps 8 and 9 read taskObject.InsertedTaskIds after this call to
                                // find the tasks that were created.
                                await taskBLL.GenerateTaskByParentTask(taskObject, taskObject.TaskDetails, taskShortCodes, transaction).ConfigureAwait(false);
                                // The parent is soft-deleted on the same transaction passed to
                                // GenerateTaskByParentTask, so both are committed together.
                                await SoftDeleteTaskById(taskId, orgId, transaction).ConfigureAwait(false);
                                // The commit comes before notifications and emails, so a failure
                                // in steps 8 or 9 cannot undo the created children. The catch
                                // then skips Rollback, as the transaction is already
                                // committed.
                                transaction.Commit();
                                isCommitted = true;
                                singleTaskStopwatch.Stop();
                                _logger.Info($"[PublishInvestigationAssociatedTasks] Step 7 - Generate child tasks and commit for TaskId {taskId}: {singleTaskStopwatch.ElapsedMilliseconds}ms");

                                singleTaskStopwatch.Restart();
                                // Send notifications to the assignees of the created tasks
                                if (taskObject.InsertedTaskIds != null && taskObject.InsertedTaskIds.Any())
                                {
                                    // Notifications are sent only when inserted IDs are present.
                                    await taskBLL.BulkSendTaskAssigneeNotifications(taskObject.InsertedTaskIds, orgId).ConfigureAwait(false);
                                }

                                singleTaskStopwatch.Stop();
                                _logger.Info($"[PublishInvestigationAssociatedTasks] Step 8 - Send assignee notifications for TaskId {taskId}: {singleTaskStopwatch.ElapsedMilliseconds}ms");

                                singleTaskStopwatch.Restart();
                                // Send status update emails
                                var taskStatusRecords = taskRepo.GetTaskStatusesByIds(orgId, taskObject.InsertedTaskIds);
                                // ToDictionary throws on a repeated Id; since this runs after the
                                // commit, such an error is logged by the catch and the created
                                // tasks remain.
                                var taskStatusDict = taskStatusRecords.ToDictionary(
                                    r => r.Id,
                                    r => r.TaskPastTenseName
                                );
                                foreach (var insertedTaskId in taskObject.InsertedTaskIds)
                                {
                                    // An email goes only to tasks with a status record; for
                                    // inserted IDs 5 and 6 with a record only for 5, just task 5
                                    // gets an email.
                                    if (taskStatusDict.TryGetValue(insertedTaskId, out string taskPastTenseName))
                                    {
                                        taskBLL.SendTaskStatusUpdateEmail(insertedTaskId, taskPastTenseName, orgId);
                                    }
                                }
                                singleTaskStopwatch.Stop();
                                _logger.Info($"[PublishInvestigationAssociatedTasks] Step 9 - Send status update emails for TaskId {taskId}: {singleTaskStopwatch.ElapsedMilliseconds}ms");
                            }
                            taskProcessingStopwatch.Stop();
                            _logger.Info($"[PublishInvestigationAssociatedTasks] Completed Task {processedCount}/{taskIds.Count} - TaskId: {taskId}. Total time: {taskProcessingStopwatch.ElapsedMilliseconds}ms");
                        }
                        catch (Exception ex)
                        {
                            // Rollback reverses the work done on this transaction before the
                            // commit, after which the error is logged and the loop continues with
                            // the next task ID.
                            if (!isCommitted)
                            {
                                transaction.Rollback();
                            }
                            _logger.Error(ex, $"[PublishInvestigationAssociatedTasks] Error processing TaskId: {taskId}");
                            // The error is recorded both by _logger and by the LogError helper.
                            LogError(ex, null, nameof(PublishInvestigationAssociatedTasks));
                        }
                    }
                }

                // This success message is also logged when individual tasks failed, because the
                // inner catch handled those errors.
                publishMethodStopwatch.Stop();
                _logger.Info($"[PublishInvestigationAssociatedTasks] Completed successfully for InvestigationId: {investigationId}, OrgId: {orgId}. Total execution time: {publishMethodStopwatch.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                // This catch covers failures outside the per-task try, such as the module lookup
                // or fetching task IDs, and ends the run without processing the remaining tasks.
                publishMethodStopwatch.Stop();
                _logger.Error(ex, $"[PublishInvestigationAssociatedTasks] Failed for InvestigationId: {investigationId}, OrgId: {orgId}. Total execution time: {publishMethodStopwatch.ElapsedMilliseconds}ms");
                LogError(ex, null, nameof(PublishInvestigationAssociatedTasks));
            }
        }
    }
}

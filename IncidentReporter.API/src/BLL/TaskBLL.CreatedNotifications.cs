/*
 * Queues one NOTIFICATION_TO_TASK_ASSIGNEES event for each given task. Each event carries the
 * task's fields, its due date as a local date and its assignees' user details. The assignee ids
 * come from each task's comma-separated column. All assignees of all the tasks are looked up in
 * one users query, and the organisation's time zone is read once. Events go to the topic named in
 * the TASK_ASSIGNEE_NOTIFICATIONS_TOPIC_NAME app setting.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;




namespace IncidentReporter.API.BLL
{
    public partial class TaskBLL : BaseBLL
    {
        public async Task NotifyTaskCreatedToAssignees(List<int> taskIds, int orgId)
        {
            var tasks = (await _repo.GetTaskDetailsByTaskIds(taskIds, orgId))
                .Select(task =>
                {
                    // An empty or null column gives an empty list. Any entry that int.Parse
                    // rejects throws out of the method, so no events are queued.
                    task.AssigneeIds = string.IsNullOrEmpty(task.AssigneeIdsCsv) ? new List<int>() : task.AssigneeIdsCsv.Split(',').Select(int.Parse).ToList();
                    return task;
                }).ToList();

            if (tasks.Any())
            {
                // ToDictionary throws if the repository returns the same task id twice.
                var assigneeIds = tasks.ToDictionary(t => t.Id, t => t.AssigneeIds ?? new List<int>());

                var allAssigneeIds = assigneeIds.SelectMany(kv => kv.Value).Distinct().Cast<int?>().ToList();

                // Events are skipped only when no task in the batch has any assignee. A task with
                // no assignees still gets an event, with an empty list, when another task in the
                // batch has assignees.
                if (allAssigneeIds.Any())
                {
                    var users = new UsersRepo(_conn).GetUserDetailsByIds(allAssigneeIds);

                    var userLookup = users.ToDictionary(u => u.Id, u => u);

                    var timeZoneId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

                    foreach (var task in tasks)
                    {
                        // Ids with no matching user row are dropped rather than failing the event.
                        var assigneeUserDetails = assigneeIds[task.Id].Where(id => userLookup.ContainsKey(id))
                        .Select(id => userLookup[id])
                        .ToList();

                        var jsonPayload = String.Empty;
                        if (task.DueDate.HasValue)
                        {
                            var dueDateLocalString = DateConversionHelper.ConvertDateTimeToLocalString(task.DueDate.Value, timeZoneId);
                            // If the converted string does not parse, DueDate is sent as an empty
                            // string.
                            if (DateTime.TryParse(dueDateLocalString, out var dt))
                            {
                                jsonPayload = dt.ToString("dd-MMM-yyyy");
                            }
                        }
                        var nsqMessage = new Event(Models.Events.NOTIFICATION_TO_TASK_ASSIGNEES.ToString());
                        nsqMessage.Add("TaskId", task.Id);
                        nsqMessage.Add("OrganisationId", orgId);
                        nsqMessage.Add("TaskUid", task.TaskUid);
                        nsqMessage.Add("TaskPriority", task.Priority.HasValue ? ((IncidentReporter.DAL.Models.Priority)task.Priority.Value).ToString() : String.Empty);
                        nsqMessage.Add("TaskDescription", task.TaskDescription);
                        nsqMessage.Add("DueDate", jsonPayload);
                        nsqMessage.Add("AssigneeUserDetails", JsonConvert.SerializeObject(assigneeUserDetails));
                        nsqMessage.Add("CategoryName", task.CategoryName);

                        NsqHelper.AddToNSQ(nsqMessage, ConfigurationManager.AppSettings["TASK_ASSIGNEE_NOTIFICATIONS_TOPIC_NAME"]);
                    }
                }
            }
        }
    }
}

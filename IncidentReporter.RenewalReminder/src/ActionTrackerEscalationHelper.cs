/*
 * For each active organisation, this reads the organisation's page-flag JSON and finds the entry
 * whose mimetoModuleId matches the "Tasks" module. From that entry it takes the escalation matrix,
 * and each row of the matrix yields two sets of task ids from TaskRepo. Every task in those sets
 * is turned into a TASK_ESCLATION_NOTIFICATION event and pushed to the NSQ notifications topic.
 * The four repositories are created once per run and shared across all organisations; UsersRepo
 * and TaskRepo are also passed into BuildCcEmailList. Any exception ends the whole run and is
 * logged once through the exception logger.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IncidentReporter.API.Helpers;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Runs the task escalation job; ExecuteActionTrackerEscalation is its only public entry point
    /// and keeps no state between calls apart from the connection string.
    /// </summary>
    public class ActionTrackerEscalationHelper : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Connection string handed to every repository built during a run.
        /// </summary>
        private readonly string _conn;
        public ActionTrackerEscalationHelper(string connectionString = null)
        {
            // A connection string passed to the constructor takes priority; when it is null, the
            // CONNECTION_STRING setting is read once, here.
            _conn = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }
        public async Task ExecuteActionTrackerEscalation()
        {
            try
            {
                // Initialize repositories
                var usersRepo = new UsersRepo(_conn);
                var orgRepo = new OrganisationRepo(_conn);
                var taltetorRepo = new TaltetorRepo(_conn);
                var taskRepo = new TaskRepo(_conn);

                // Fetch all orgs
                var orgIds = orgRepo.GetAllActiveOrganisations();

                // Looked up once per run and compared with each page-flag entry below; a module id
                // that matches no entry means no organisation has a matrix to process.
                int actionTrackerModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tasks");
                // Iterate over organizations
                foreach (var orgId in orgIds)
                {
                    var orgPreferences = await orgRepo.GetOrganisationPreferences(orgId);
                    // An organisation without preferences or page flags is skipped, and the
                    // remaining organisations are still processed.
                    if (orgPreferences == null || string.IsNullOrEmpty(orgPreferences.PageFlags))
                    {
                        _logger.Warn($"Organisation preferences or page flags are null for OrgId: {orgId}");
                        continue;
                    }

                    // PageFlags must be a JSON array of objects; JSON that doesn't parse throws
                    // here and goes to the outer catch, so the organisations after this one are
                    // not processed in that run.
                    var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferences.PageFlags);
                    if (pageFlags == null || pageFlags.Count == 0)
                    {
                        _logger.Warn($"Page flags deserialization resulted in null or empty list for OrgId: {orgId}");
                        continue;
                    }

                    // Find MIMETO config for the module
                    var mimetoConfig = pageFlags.FirstOrDefault(p =>
                      p.ContainsKey("mimetoModuleId") &&
                      Convert.ToInt32(p["mimetoModuleId"]) == actionTrackerModuleId
                    );

                    // Only the first entry with a matching module id is used; Convert.ToInt32
                    // accepts the long that Json.NET produces for integers and also numeric
                    // strings, but any other value throws to the outer catch.
                    var escalationMatrix = new List<EscalationMatrixItem>();
                    if (mimetoConfig != null && mimetoConfig.ContainsKey("EscalationMatrix"))
                    {
                        // Inside a Dictionary<string, object> the nested array is a Json.NET
                        // token, so it is serialised and parsed again to get typed
                        // EscalationMatrixItem objects.
                        escalationMatrix = Newtonsoft.Json.JsonConvert.DeserializeObject<List<EscalationMatrixItem>>(Newtonsoft.Json.JsonConvert.SerializeObject(mimetoConfig["EscalationMatrix"]));
                    }
                    // A JSON null value deserialises to null, so that case is covered here as well
                    // as an empty array.
                    if (escalationMatrix == null || escalationMatrix.Count == 0)
                    {
                        _logger.Info($"No escalation matrix found for OrgId: {orgId}");
                        continue;
                    }

                    // Convert UTC to organization's time zone
                    var utcNow = DateTime.UtcNow;
                  
                    var orgRules = new OrganisationRepo(_conn);
                    string timeZone = orgRules.GetTimeZoneByOrgId(orgId);
                    // The org-local wall-clock time is passed to the task queries, so day offsets
                    // are counted against the organisation's own date rather than UTC.
                    var localDateString = DateConversionHelper.ConvertDateTimeToLocalString(utcNow, timeZone);
                    DateTime localDate;
                    // If the converted string doesn't parse, the queries fall back to the UTC time
                    // instead.
                    if (!DateTime.TryParse(localDateString, out localDate))
                    {
                        localDate = utcNow;
                    }
                    foreach (var escalation in escalationMatrix)
                    {
                        var ccRoleIds = escalation.CcRoleIds;
                        var sendAfterDueDate = escalation.SendDaysAfterDueDate;
                        var RecurringDays = escalation.RecurringDays;
                        var templateHtmlPath = escalation.TemplateHtmlPath;
                        var escalateOnStatuses = escalation.EscalateOnStatuses;
                        // These task ids are the ones that match this row's SendDaysAfterDueDate
                        // and EscalateOnStatuses as of localDate.
                        var tasksForSendAfterDueDate = await taskRepo.GetTasksForEscalationAsync(orgId, sendAfterDueDate, escalateOnStatuses, localDate);

                        foreach (var taskId in tasksForSendAfterDueDate)
                        {
                            _logger.Info($"Sending escalation for TaskId: {taskId}");
                            var assigneeIds = taskRepo.GetTaskAssigneeIdsByTaskId(taskId, orgId);
                            // The CC list is rebuilt for each task because the reporting managers
                            // depend on the task.
                            var ccEmails = BuildCcEmailList(orgId, escalation.CcRoleIds, taskId, usersRepo, taskRepo);
                            var notification = new Event(Models.Events.TASK_ESCLATION_NOTIFICATION.ToString());
                            notification.Add("TaskId", taskId);
                            notification.Add("OrgId", orgId);
                            notification.Add("AssigneeIds", JsonConvert.SerializeObject(assigneeIds));
                            notification.Add("CcUserEmails", string.Join(";", ccEmails));
                            notification.Add("EmailTemaplatePath", templateHtmlPath);

                            NsqHelper.AddToNSQ(notification, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                            _logger.Info("Notification successfully pushed to NSQ.");

                        }


                        // This is the same query with RecurringDays and the trailing true flag,
                        // which gives the recurring set for this row.
                        var allRecurringTask = await taskRepo.GetTasksForEscalationAsync(orgId, RecurringDays, escalateOnStatuses, localDate,true);
                        // Tasks already sent from the first set are removed so that a task does
                        // not get two events from one row; Except also drops duplicates, e.g.
                        // first {4, 7} and recurring {7, 9, 9} give {9}.
                        var tasksForRecurringDays = allRecurringTask.Except(tasksForSendAfterDueDate).ToList();
                        foreach (var taskId in tasksForRecurringDays)
                        {
                            _logger.Info($"Sending escalation for TaskId: {taskId}");
                            var assigneeIds = taskRepo.GetTaskAssigneeIdsByTaskId(taskId, orgId);
                            var ccEmails = BuildCcEmailList(orgId, escalation.CcRoleIds, taskId, usersRepo, taskRepo);
                            var notification = new Event(Models.Events.TASK_ESCLATION_NOTIFICATION.ToString());
                            notification.Add("TaskId", taskId);
                            notification.Add("OrgId", orgId);
                            notification.Add("AssigneeIds", JsonConvert.SerializeObject(assigneeIds));
                            notification.Add("CcUserEmails", string.Join(";", ccEmails));
                            notification.Add("EmailTemaplatePath", templateHtmlPath);

                            NsqHelper.AddToNSQ(notification, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                            _logger.Info("Notification successfully pushed to NSQ.");


                        }
                        // This is logged after the row's events have been pushed, once per matrix
                        // row.
                        _logger.Info($"Processing escalation for OrgId: {orgId}");
                    }



                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(ex, "Failed to fetch report configuration");
            }
        }

        /// <summary>
        /// Gathers the emails of users holding any of the given roles in the organisation, adds the
        /// task's reporting-manager emails, and returns the list with duplicates removed.
        /// </summary>
        private List<string> BuildCcEmailList(int orgId, List<int> ccRoleIds, int taskId, UsersRepo usersRepo, TaskRepo taskRepo)
        {
            var ccEmails = new List<string>();
            // Add active users by role
            var usersByRole = usersRepo.GetUsersIdByRoleIds(orgId, ccRoleIds);
            // A null or empty role result just leaves the list to the reporting managers.
            if (usersByRole != null && usersByRole.Count > 0)
            {
                foreach (var userId in usersByRole)
                {
                    var user = usersRepo.GetUserById(userId);
                    // Users that are not found or that have no email are left out rather than
                    // adding blanks.
                    if (!string.IsNullOrEmpty(user?.Email))
                    {
                        ccEmails.Add(user.Email);
                    }
                }
            }
            // Add reporting managers for the task
            var reportingManagers = taskRepo.GetReportingManagersEmailByTaskId(taskId, orgId);
            ccEmails.AddRange(reportingManagers);

            // Return distinct email addresses
            return ccEmails.Distinct().ToList();
        }
    }
}

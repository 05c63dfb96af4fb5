/*
 * Builds a per-user weekly map of pending tasks for one organization from every configuration
 * passed in, with no filtering by module. For each configuration two task sets are fetched: tasks
 * in the self-status ids assigned to the configuration's users, and tasks in the all-status ids
 * limited to the users' sites, or not limited when the configuration takes data from all sites.
 * Each user then gets the self tasks whose approver is them plus the site tasks they may see. That
 * list is deduplicated by TaskId and merged with what earlier configurations gave them, and on an
 * exception the map built so far is returned.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class WeeklyReportForTaskModule : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        private readonly string _connectionString;

        public WeeklyReportForTaskModule(string connectionString = null)
        {
            _connectionString = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        /// <summary>
        /// Executes weekly report: retrieves users from configuration, fetches all pending tasks,
        /// then maps tasks to users based on their site and role settings.
        /// </summary>
        public Dictionary<int, List<WeeklyReminderReportTaskDTO>> ExecuteWeeklyReport(
            int orgId,
            List<ReportConfigurationDBO> configuration)
        {
            // Created before the guard so every exit, including the catch path, returns this same
            // instance.
            var report = new Dictionary<int, List<WeeklyReminderReportTaskDTO>>();

            if (configuration == null || !configuration.Any())
            {
                PelrivoHelper.LogInfo($"Weekly Task report skipped: configuration is null or empty for OrgId {orgId}", null, "ExecuteWeeklyReport");
                return report;
            }

            try
            {
                PelrivoHelper.LogInfo($"Starting Weekly Task report generation for OrgId {orgId}", null, "ExecuteWeeklyReport");
                 
                var userRepo = new UsersRepo(_connectionString);
                var taskRepo = new TaskRepo(_connectionString);
                var now = DateTime.UtcNow;

                foreach (var cfg in configuration)
                {
                    bool isAllSites = cfg.IsGetDataFromAllSites;
                    PelrivoHelper.LogInfo($"Processing configuration: OrgId {orgId}, GetDataFromAllSites={isAllSites}", null, "ExecuteWeeklyReport");
  
                    // A null role map is treated as empty. Users without an Id are kept here
                    // because their site ids still widen the site query below.
                    var usersForMapping = (cfg.UsersByMimetoRoleId ?? new Dictionary<int, List<UserDBO>>())
                        .Values
                        .SelectMany(list => list)
                        .ToList();
                     
                    PelrivoHelper.LogInfo($"Config OrgId {orgId} contains {usersForMapping.Count} users", null, "ExecuteWeeklyReport");
 
                    // With all sites this list stays empty and only serves as the site argument of
                    // the second query. Otherwise it is the union of the users' sites; for
                    // example, users on sites {1,2} and {2,5} give {1,2,5}.
                    var siteIds = isAllSites
                        ? new List<int>()
                        : usersForMapping
                            .Where(u => u.SiteIds != null && u.SiteIds.Any())
                            .SelectMany(u => u.SiteIds)
                            .Distinct()
                            .ToList();

                    PelrivoHelper.LogInfo($"Collected {siteIds.Count} site IDs for OrgId {orgId}", null, "ExecuteWeeklyReport"); 

                    var userIds = usersForMapping
                        .Where(u => u.Id.HasValue)
                        .Select(u => u.Id.Value)
                        .Distinct()
                        .ToList();

                    PelrivoHelper.LogInfo($"Collected {userIds.Count} user IDs for OrgId {orgId}", null, "ExecuteWeeklyReport"); 

                    // Gather pending tasks for all sites based on organization and assigned statuses
                    var assignToSelfTasks = new List<WeeklyReminderReportTaskDTO>();
                    var siteFilteredTasks = new List<WeeklyReminderReportTaskDTO>();

                    // Get tasks where users are assigned directly
                    if (cfg.PendingForSelfStatusIds != null && cfg.PendingForSelfStatusIds.Any())
                    {
                        // This set is filtered by user ids and not by site, so the per-user step
                        // below only needs to match ApproverUserId.
                        assignToSelfTasks.AddRange(
                            taskRepo.GetPendingTasks(orgId, cfg.PendingForSelfStatusIds, now, userIds, null)
                        );
                        PelrivoHelper.LogInfo($"Fetched {assignToSelfTasks.Count} tasks assigned to users", null, "ExecuteWeeklyReport");
                    }
                     
                    // Get tasks across sites if user has site info
                    if (cfg.PendingForAllStatusIds != null && cfg.PendingForAllStatusIds.Any())
                    {
                        // This set is filtered by site and not by user; each user's share is cut
                        // out of it in the loop below.
                        siteFilteredTasks.AddRange(
                            taskRepo.GetPendingTasks(orgId, cfg.PendingForAllStatusIds, now, null, siteIds)
                        );
                        PelrivoHelper.LogInfo($"Fetched {siteFilteredTasks.Count} tasks for all-site criteria", null, "ExecuteWeeklyReport");
                    }

                    foreach (var user in usersForMapping)
                    {
                        // Users without an Id cannot be keys in the report, so they only affect
                        // the site list.
                        if (!user.Id.HasValue) continue;

                        var userTasks = new List<WeeklyReminderReportTaskDTO>();

                        // Tasks assigned directly to this user 
                        if (assignToSelfTasks.Any())
                            userTasks.AddRange(assignToSelfTasks.Where(x => x.ApproverUserId == user.Id).ToList());

                        // Tasks from sites (or all sites) filtered for this user 
                        if (!isAllSites)
                        {
                            // In a site-restricted configuration, a user with no site ids gets no
                            // site-based tasks, only the ones assigned to them directly.
                            if (user.SiteIds != null && user.SiteIds.Any())
                            {
                                userTasks.AddRange(
                                    siteFilteredTasks.Where(r => user.SiteIds.Contains(r.SiteId))
                                );
                            }
                        }
                        else
                        {
                            userTasks.AddRange(siteFilteredTasks);
                        }

                        // Self tasks were added first, so a task that is both assigned to the user
                        // and on one of their sites keeps its self copy; for example, self {T1}
                        // and site {T1,T2} give {T1 from self, T2}.
                        userTasks = userTasks
                            .GroupBy(t => t.TaskId)
                            .Select(g => g.First())
                            .ToList();

                        // If a user appears in two configs, the lists are merged and duplicate
                        // TaskIds are dropped, keeping the earlier copy.
                        if (report.TryGetValue(user.Id.Value, out var existingTasks))
                            userTasks = existingTasks.Concat(userTasks).GroupBy(t => t.TaskId).Select(g => g.First()).ToList();
                        // The merged list replaces the entry. A user who appears under two roles
                        // of the same configuration is processed twice but ends with the same
                        // deduplicated list.
                        report[user.Id.Value] = userTasks;

                        PelrivoHelper.LogInfo($"User {user.Id.Value} has {userTasks.Count} pending tasks", null, "ExecuteWeeklyReport");
                    }
                }

                _logger.Info($"Weekly Task report generation completed for OrgId {orgId}. Total users processed: {report.Count}");
            }
            catch (Exception ex)
            {
                // The {orgId} text is a message-template placeholder filled from the orgId
                // argument, not string interpolation.
                _exceptionLogger.Error(ex, "Unhandled error while generating Weekly Task report for OrgId {orgId}", orgId);
                PelrivoHelper.LogError(ex, null, "ExecuteWeeklyReport");
            }

            // After a failure the caller still gets the users finished before it, while users of
            // later configurations are missing.
            return report;
        }
    }
}

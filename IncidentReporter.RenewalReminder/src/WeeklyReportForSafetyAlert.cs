using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Gives every configured user of the "Tickets" module the same org-wide list of open safety
    /// alerts.
    /// </summary>
    public class WeeklyReportForSafetyAlert : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        private readonly string _connectionString;

        public WeeklyReportForSafetyAlert(string connectionString = null)
        {
            // A null argument falls back to the configured "CONNECTION_STRING" value.
            _connectionString = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        /// <summary>
        /// Executes weekly report: retrieves users from configuration which has safety alert module ID, fetches all open Safety alerts,
        /// then attaches them to each configured user.
        /// </summary>
        public Dictionary<int, List<SafetyAlertWeeklyReminderDTO>> ExecuteWeeklyReport(
                int orgId, List<ReportConfigurationDBO> configuration)
        {
            var userRepo = new UsersRepo(_connectionString);
            var taltetorRepo = new TaltetorRepo(_connectionString);
            var incidentsRepo = new IncidentsRepo(_connectionString);
            try
            {
                // Getting the module ID for Safety Alert module's MIMETO
                var safetyAlertModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");

                // Filtering configuration for Safety Alert module's MIMETO ID

                var safetyAlertConfig = configuration.Where(cfg => cfg.ModuleId == safetyAlertModuleId).ToList();

                // Only configs whose ModuleId matches the looked-up module are used; with none,
                // the result is an empty map.
                if (safetyAlertConfig == null || !safetyAlertConfig.Any())
                {
                    PelrivoHelper.LogInfo("No report configuration found for Safety Alert module; skipping weekly report generation.", null, "ExecuteWeeklyReport");
                    return new Dictionary<int, List<SafetyAlertWeeklyReminderDTO>>();
                }
                var report = new Dictionary<int, List<SafetyAlertWeeklyReminderDTO>>();
                // Each config queries the open alerts again, so a user named in two matching
                // configs gets the list twice.
                foreach (var cfg in safetyAlertConfig)
                {
                    // Extracting User ID's from the MIMETO configuration for each role for Safety Alert module
                    var userIds = cfg.UsersByMimetoRoleId.Values
                         .SelectMany(u => u)
                         .Where(u => u.Id.HasValue)
                         .Select(u => u.Id.Value)
                         .Distinct()
                         .ToList();

                    // Configs with no user ids skip the query entirely.
                    if (userIds.Any())
                    {
                        // Getting all open safety alerts for all sites
                        List<SafetyAlertWeeklyReminderDTO> tasks = incidentsRepo.GetOpenSafetyAlertsForUsers(orgId, DateTime.UtcNow, out var totalTaskCount);

                        // Attach the same set of open safety alerts for each configured user
                        foreach (var userId in userIds)
                        {
                            // Appends rather than replaces, so alerts from several configs
                            // accumulate for the same user.
                            if (!report.ContainsKey(userId))
                            {
                                report[userId] = new List<SafetyAlertWeeklyReminderDTO>();
                            }
                            report[userId].AddRange(tasks);
                        }
                    }
                }

                return report;
            }
            catch (Exception ex)
            {
                // Any failure discards partial results and returns an empty map.
                _exceptionLogger.Error(ex, "Error while executing WeeklyReportForSafetyAlert");
                return new Dictionary<int, List<SafetyAlertWeeklyReminderDTO>>();
            }
        }


    }
}

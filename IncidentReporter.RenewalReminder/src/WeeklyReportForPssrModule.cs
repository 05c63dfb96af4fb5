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
    /// Gives every configured user of the "MOC" module the same org-wide PSSR lists, combining
    /// request-level and approver-level items.
    /// </summary>
    public class WeeklyReportForPssrModule : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        private readonly string _connectionString;

        public WeeklyReportForPssrModule(string connectionString = null)
        {
            // A null argument falls back to the configured "CONNECTION_STRING" value.
            _connectionString = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        /// <summary>
        /// Executes weekly report: retrieves users from configuration which has Pssr module ID, fetches all pending Pssr's,
        /// then maps Pssr's to users based on their site and role settings.
        /// </summary>
        public Dictionary<int, List<PssrWeeklyReminderDTO>> ExecuteWeeklyReport(
                int orgId, List<ReportConfigurationDBO> configuration)
        {
            var userRepo = new UsersRepo(_connectionString);
            var taltetorRepo = new TaltetorRepo(_connectionString);
            var pssrRepo = new PssrRepo(_connectionString);

            try
            {
                // Getting the module ID for Pssr module's MIMETO
                var pssrModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("MOC");

                // Filtering configuration for Pssr module's MIMETO ID
                var pssrConfig = configuration.Where(cfg => cfg.ModuleId == pssrModuleId).ToList();

                // Only configs whose ModuleId matches the "MOC" module id are used; with none, an
                // empty map is returned.
                if (pssrConfig == null || !pssrConfig.Any())
                {
                    PelrivoHelper.LogInfo("No report configuration found for PSSR module; skipping weekly report generation.", null, "ExecuteWeeklyReport");
                    return new Dictionary<int, List<PssrWeeklyReminderDTO>>();
                }

                var report = new Dictionary<int, List<PssrWeeklyReminderDTO>>();

                // Each config queries again, so a user listed in two matching configs gets the
                // items twice.
                foreach (var cfg in pssrConfig)
                {
                    // Extracting User ID's from the MIMETO configuration for each role for Pssr module
                    var userIds = cfg.UsersByMimetoRoleId.Values
                         .SelectMany(u => u)
                         .Where(u => u.Id.HasValue)
                         .Select(u => u.Id.Value)
                         .Distinct()
                         .ToList();

                    // Configs with no user ids run neither query.
                    if (userIds.Any())
                    {
                        // Handle Request-Level PSSR reminders
                        var statusIds = cfg.PendingForStatusIds ?? new List<int>();
                        // Request-level statuses come from PendingForStatusIds; null counts as
                        // empty and skips this query.
                        if (statusIds.Any())
                        {
                            // For weekly reminders, fetch all PSSR requests pending for this organization
                            var pssrs = pssrRepo.GetPssrRequestsByStatus(orgId, statusIds, DateTime.UtcNow, out int totalPssr);

                            // Assign tasks to users based on their module config
                            foreach (var userId in userIds)
                            {
                                // Request-level and approver-level results go into one list per
                                // user, and a request matched by both queries can appear twice.
                                if (!report.ContainsKey(userId))
                                {
                                    report[userId] = new List<PssrWeeklyReminderDTO>();
                                }
                                report[userId].AddRange(pssrs);
                            }

                            // Logs only when something was found, so an empty fetch leaves no
                            // record.
                            if (pssrs.Any())
                            {
                                _logger.Info($"Fetched {pssrs.Count} PSSR (Request-level) for OrgId {orgId}, statuses: {string.Join(",", statusIds)}.");
                            }
                        }

                        // Handle Approver-Level PSSR reminders
                        var approverStatusIds = cfg.PendingForPssrActionEntryStatusIds ?? new List<int>();
                        // Approver-level statuses come from PendingForPssrActionEntryStatusIds and
                        // are independent of the request-level ones; either can be empty alone.
                        if (approverStatusIds.Any())
                        {
                            // For weekly reminders, fetch all PSSR requests from approvers pending for this organization
                            var pssrsFromApprovers = pssrRepo.GetPssrRequestsWithApprovers(orgId, approverStatusIds, DateTime.UtcNow, out int totalPssrFromApprovers);

                            // Assign tasks to users based on their module config
                            foreach (var userId in userIds)
                            {
                                if (!report.ContainsKey(userId))
                                {
                                    report[userId] = new List<PssrWeeklyReminderDTO>();
                                }
                                report[userId].AddRange(pssrsFromApprovers);
                            }

                            if (pssrsFromApprovers.Any())
                            {
                                _logger.Info($"Fetched {pssrsFromApprovers.Count} PSSR (Approver-level) for OrgId {orgId}, statuses: {string.Join(",", approverStatusIds)}.");
                            }
                        }
                    }
                }
                return report;
            }
            catch (Exception ex)
            {
                // Any failure, including one in the second query, discards everything gathered and
                // returns an empty map.
                _exceptionLogger.Error(ex, "Error while executing WeeklyReportForPssrModule");
                return new Dictionary<int, List<PssrWeeklyReminderDTO>>();
            }
        }


    }
}

/*
 * Builds a per-user weekly map of pending audits for one organization. It looks up the module id
 * for "Audit Management" and keeps only the configurations for that module. For each one, it
 * fetches the pending audits matching that configuration's self-status ids once and appends them
 * to every user named in its roles. The result is keyed by user id, and any exception is logged
 * and turns the whole result into an empty dictionary.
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
    public class WeeklyReportForAuditModule : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        private readonly string _connectionString;

        public WeeklyReportForAuditModule(string connectionString = null)
        {
            // An explicit connection string is used as given, even an empty one; only a null
            // argument falls back to the configured CONNECTION_STRING value.
            _connectionString = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        /// <summary>
        /// Executes weekly report: Gets users from report configuration and maps pending audits to them.
        /// </summary>
        public Dictionary<int, List<AuditWeeklyReminderDTO>> ExecuteWeeklyReport(int orgId, List<ReportConfigurationDBO> configuration)
        {
            var userRepo = new UsersRepo(_connectionString);
            var taltetorRepo = new TaltetorRepo(_connectionString);
            var auditRepo = new AuditRepo(_connectionString);
            try
            {
                // Getting the module ID for Audit Management module's MIMETO
                var auditModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Audit Management");

                // Filtering configuration for Audit Management module's MIMETO ID
                var auditConfig = configuration.Where(cfg => cfg.ModuleId == auditModuleId).ToList();
                // Configurations for other modules are ignored here; when none match, an empty map
                // is returned without querying audits.
                if (auditConfig == null || !auditConfig.Any())
                {
                    PelrivoHelper.LogInfo("No report configuration found for Audit module; skipping weekly report generation.", null, "ExecuteWeeklyReport");
                    return new Dictionary<int, List<AuditWeeklyReminderDTO>>();
                }

                var report = new Dictionary<int, List<AuditWeeklyReminderDTO>>();
                foreach (var cfg in auditConfig)
                {
                    // Users are gathered from every role of the configuration and those without an
                    // Id are dropped. Distinct makes a user holding two roles appear once, so the
                    // audits below are added to them once per configuration.
                    var userIds = cfg.UsersByMimetoRoleId.Values
                        .SelectMany(u => u)
                        .Where(u => u.Id.HasValue)
                        .Select(u => u.Id.Value)
                        .Distinct()
                        .ToList();

                    if (userIds.Any())
                    {
                        var statusIds = (cfg.PendingForSelfStatusIds != null && cfg.PendingForSelfStatusIds.Any())
                            ? cfg.PendingForSelfStatusIds
                            : new List<int>();

                        // A configuration with no self-status ids contributes nothing, even if it
                        // lists users.
                        if (statusIds != null && statusIds.Any())
                        {
                            // NOTE: For weekly reminders, we currently want the full audit list of
                            // what's pending.
                            var audits = auditRepo.GetPlannedAndInProgressAudits(orgId, statusIds, DateTime.UtcNow, out int totalAudits);
                            // Attach the same set of pending audits for each configured user
                            foreach (var userId in userIds)
                            {
                                if (!report.ContainsKey(userId))
                                {
                                    report[userId] = new List<AuditWeeklyReminderDTO>();
                                }
                                // Every user of the configuration receives the same audit list. A
                                // user named in two matching configurations gets both lists
                                // appended one after the other, and repeated audits are not
                                // removed.
                                report[userId].AddRange(audits);
                            }
                        }

                    }
                }

                return report;
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(ex, "Error while executing WeeklyReportForAuditModule");
                // Results built before the failure are dropped, not returned in part.
                return new Dictionary<int, List<AuditWeeklyReminderDTO>>();
            }
        }
    }
}

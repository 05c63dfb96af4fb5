/*
 * Builds, per user, the list of inspections assigned to them in configured statuses for the weekly
 * reminder. It keeps only configurations for the module looked up by the name "Inspections" and
 * collects the distinct user ids of each configuration. It then queries assigned inspections one
 * user at a time, passing the current UTC time. Every configured user gets a dictionary entry even
 * when the query returns nothing. Rows from several configurations are appended without removing
 * duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;    // for all repository classes
using IncidentReporter.API.Handlers;
using NLog;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class WeeklyReportForInspectionModule : PelrivoHelper
    {
        private readonly string _connectionString;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
		public WeeklyReportForInspectionModule(string connectionString = null)
		{
			// A null argument falls back to the configured connection string.
			_connectionString = connectionString ?? AppConfig.Get("CONNECTION_STRING");
		}

		public Dictionary<int, List<InspectionReminderResponseDTO>> ExecuteWeeklyReport(int orgId, List<ReportConfigurationDBO> configuration)
		{
			var talteTorRepo = new TaltetorRepo(_connectionString);
			var inspectionRepo = new InspectionsRepo(_connectionString);

            int adhocModuleId = talteTorRepo.GetMimetoModuleIdByModuleName("Inspections");

            List<ReportConfigurationDBO> adhocConfigList = configuration
                .Where(cfg => cfg.ModuleId == adhocModuleId)
                .ToList();

            // With no Inspections configuration the caller gets an empty dictionary rather than
            // null.
            if (!adhocConfigList.Any())
            {
                LogInfo("No report configuration found for Inspection Module; skipping weekly report generation.");
                return new Dictionary<int, List<InspectionReminderResponseDTO>>();
            }

            Dictionary<int, List<InspectionReminderResponseDTO>> inspectionModuleReport = new Dictionary<int, List<InspectionReminderResponseDTO>>();

            foreach (var cfg in adhocConfigList)
            {
                // Distinct user IDs from UsersByMimetoRoleId
                List<int> userIdList = cfg.UsersByMimetoRoleId.Values
                    .SelectMany(list => list)
                    .Where(u => u.Id.HasValue)
                    .Select(u => u.Id.Value)
                    .Distinct()
                    .ToList();

                // The status list comes from each configuration, so a user in two configurations
                // is queried once per configuration with different statuses.
                List<int> incidentPendingOnSelfStatusIdList = cfg.PendingForSelfStatusIds;

                foreach (int userId in userIdList)
                {
                    // Get assigned inspections for this user
                    List<InspectionReminderResponseDTO> assignedInspectionResponseList = inspectionRepo.GetAssignedInspections(
                        new List<int> { userId },
                        incidentPendingOnSelfStatusIdList,
                        DateTime.UtcNow);

                    // The entry is created before AddRange, so a user with no assigned inspections
                    // still appears with an empty list.
                    if (!inspectionModuleReport.ContainsKey(userId))
                    {
                        inspectionModuleReport[userId] = new List<InspectionReminderResponseDTO>();
                    }

                    inspectionModuleReport[userId].AddRange(assignedInspectionResponseList);
                }
            }

            return inspectionModuleReport;
		}

	}
}

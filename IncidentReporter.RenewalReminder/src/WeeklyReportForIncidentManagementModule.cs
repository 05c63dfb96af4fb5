/*
 * Builds, for one organisation, a per-user list of incidents awaiting investigation for the weekly
 * reminder. Only configurations belonging to the module looked up by the name "Incident
 * Management" are used. For each configured user, it queries incidents at that user's accessible
 * sites in two ways: "pending for self" statuses filtered to that user as investigator, and
 * "pending for all" statuses with no investigator filter. Results collect in a dictionary keyed by
 * user id, so a user listed in several configurations has the lists merged, and repeated incidents
 * are dropped by incident id.
 */
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;    // for all repository classes
using IncidentReporter.API.Handlers;
using NLog;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class WeeklyReportForIncidentManagementModule : PelrivoHelper
    {
        private readonly string _connectionString;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
		/// <summary>
		/// A null argument falls back to the configured connection string, so callers may omit it.
		/// </summary>
		public WeeklyReportForIncidentManagementModule(string connectionString = null)
		{
			_connectionString = connectionString ?? AppConfig.Get("CONNECTION_STRING");
		}

		public Dictionary<int, List<IncidentInvestigationReminderResponseDTO>>ExecuteWeeklyReport(int orgId, List<ReportConfigurationDBO> configuration)
		{
			var talteTorRepo = new TaltetorRepo(_connectionString);
			var incidentManagementRepo = new IncidentManagementRepo(_connectionString);
			var incidentsRepo = new IncidentsRepo(_connectionString);

			// The module id is looked up by name on every call and is used only to filter the
			// configurations passed in.
			int incidentManagementModuleId = talteTorRepo.GetMimetoModuleIdByModuleName("Incident Management");

            List<ReportConfigurationDBO> filtertedConfiguration = configuration
                .Where(cfg => cfg.ModuleId == incidentManagementModuleId)
                .ToList();

            // With no matching configuration the caller gets an empty dictionary, not null.
            if (!filtertedConfiguration.Any())
            {
                LogInfo("No report configuration found for IncidentManagement Module; skipping weekly report generation.");
				return new Dictionary<int, List<IncidentInvestigationReminderResponseDTO>>();
			}

			Dictionary<int, List<IncidentInvestigationReminderResponseDTO>> incidentManagementReport = new Dictionary<int, List<IncidentInvestigationReminderResponseDTO>>();

			foreach (var cfg in filtertedConfiguration)
			{
				List<IncidentInvestigationReminderResponseDTO> incidentPendingReportList = new List<IncidentInvestigationReminderResponseDTO>();
				// Users from every role list are flattened into distinct ids; users without an id
				// are skipped.
				List<int> userIdList = cfg.UsersByMimetoRoleId.Values
					.SelectMany(list => list)
					.Where(u => u.Id.HasValue)
					.Select(u => u.Id.Value)
					.Distinct()
					.ToList();

				if (userIdList.Any())
				{
					foreach (int userId in userIdList)
					{
						// The same site list restricts both the self and the all-investigator
						// queries for this user.
						var userSiteDetails = incidentsRepo.GetUserAccessibleSites(orgId, userId);

						if (cfg.PendingForSelfIncidentStatusIds != null && cfg.PendingForSelfIncidentStatusIds.Any())
						{
							List<int> incidentStatusIdsPendingForInvestigation = cfg.PendingForSelfIncidentStatusIds;

							// Get pending incident of to self investigator
							List <IncidentInvestigationReminderResponseDTO> pendingForSelfIncidents = incidentManagementRepo.GetIncidentInvestigationReminders(
							   organisationId: orgId,
							   siteIds: userSiteDetails,
							   investigatorUserId: userId,
							   incidentStatusId: incidentStatusIdsPendingForInvestigation
							);
							// A key is created only when a status list is non-empty. A user whose
							// configurations have neither list gets no dictionary entry.
							if (!incidentManagementReport.ContainsKey(userId))
							{
								incidentManagementReport[userId] = new List<IncidentInvestigationReminderResponseDTO>();
							}
							incidentManagementReport[userId].AddRange(pendingForSelfIncidents);
						}

						if (cfg.PendingForAllIncidentStatusIds != null && cfg.PendingForAllIncidentStatusIds.Any())
						{
							// Without an investigator id, this query returns every incident in
							// these statuses at the user's sites, not only those assigned to the
							// user.
							List<int> incidentStatusIdsPendingForAllInvestigation = cfg.PendingForAllIncidentStatusIds;
							// Get pending incident of to all investigator
							List<IncidentInvestigationReminderResponseDTO> pendingForAllIncidents = incidentManagementRepo.GetIncidentInvestigationReminders(
							   organisationId: orgId,
							   siteIds: userSiteDetails,
							   incidentStatusId: incidentStatusIdsPendingForAllInvestigation
							);

							if (!incidentManagementReport.ContainsKey(userId))
							{
								incidentManagementReport[userId] = new List<IncidentInvestigationReminderResponseDTO>();
							}
							incidentManagementReport[userId].AddRange(pendingForAllIncidents);
						}

						// Keeps the first row per IncidentId. Self-pending rows are added first,
						// so they win over the same incident found again by the all-investigator
						// query or by a later configuration.
						if (incidentManagementReport.ContainsKey(userId))
						{
							incidentManagementReport[userId] = incidentManagementReport[userId]
								.GroupBy(x => x.IncidentId)
								.Select(g => g.First())
								.ToList();
						}
					}
				}
			}
			return incidentManagementReport;
		}
	}
}

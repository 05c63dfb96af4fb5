/*
 * Builds, for each recipient user, a list of pending risk assessments drawn from the report
 * configurations tied to one IMS module. ExecuteWeeklyReport looks up that module's id and keeps
 * only the configurations that match it. For each of those, it queries pending assessments per
 * distinct user under that configuration's status ids and merges the results into a dictionary
 * keyed by user id. An empty dictionary comes back when no configuration matches.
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
	public class WeeklyReportForImsModule: PelrivoHelper
	{	
		private readonly string _connectionString;
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

		public WeeklyReportForImsModule(string connectionString = null)
		{
			// A null argument falls back to the CONNECTION_STRING setting, so the parameterless
			// form reads configuration.
			_connectionString = connectionString ?? AppConfig.Get("CONNECTION_STRING");
		}

		public Dictionary<int, List<RiskAssessmentReminderResponseDTO>> ExecuteWeeklyReport(int orgId, List<ReportConfigurationDBO> configuration)
		{
			var taltetorRepo = new TaltetorRepo(_connectionString);
			var assessmentRepo = new RiskAssessmentRepo(_connectionString);

			var imsModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("HIRA");

			var IMSConfigurations = configuration
				.Where(cfg=> cfg.ModuleId == imsModuleId)
				.ToList();

			if (!IMSConfigurations.Any())
			{
				PelrivoHelper.LogInfo("No report configuration found for IMS Module; skipping weekly report generation.", null, nameof(this.ExecuteWeeklyReport));
				return new Dictionary<int, List<RiskAssessmentReminderResponseDTO>>();
			}

			var pendingAssessmentsByUser = new Dictionary<int, List<RiskAssessmentReminderResponseDTO>>();

			foreach(var reportConfiguration  in IMSConfigurations)
			{
				// User ids are flattened across every role, with null ids dropped and duplicates
				// removed within this configuration only.
				var recipientUserIds = reportConfiguration.UsersByMimetoRoleId.Values
						.SelectMany(list => list)
						.Where(u => u.Id.HasValue)
						.Select(u => u.Id.Value)
						.Distinct()
						.ToList();

				var pendingForSelfStatusIds = reportConfiguration.PendingForSelfStatusIds;

				foreach (var recipientUserId in recipientUserIds)
				{
					var pendingAssessments = assessmentRepo.GetPendingRiskAssessments(new List<int> { recipientUserId }, pendingForSelfStatusIds, DateTime.UtcNow);

					// A user in several configurations gets each configuration's results appended
					// to one list instead of replaced.
					if (!pendingAssessmentsByUser.ContainsKey(recipientUserId))
					{
						pendingAssessmentsByUser[recipientUserId] = new List<RiskAssessmentReminderResponseDTO>();
					}

					pendingAssessmentsByUser[recipientUserId].AddRange(pendingAssessments);
				}
			}

			return pendingAssessmentsByUser;
		}

	}
}

/*
 * Computes each user's incident resolution statistics for the previous calendar month and stores
 * one stats record per assigned user and organisation pair that resolved at least one incident in
 * that window. It loads the distinct pairs, fetches each pair's resolved incidents, and counts
 * them. It builds the incident list text and derives day figures from the created and resolved
 * timestamps before handing the record to the repository. Any exception ends the whole run after
 * logging, so pairs after the failing one get no record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Repositories;
using NLog;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class UserGraphStats : PelrivoHelper
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");
        public void UserGraphStatsExecution()
        {
            var connectionString = AppConfig.Get("CONNECTION_STRING");
            var connection = new MySqlConnection(connectionString);
            try
            {
                _logger.Debug($"## Started fieldstaff stats Execution ##");
                var repo = new IncidentsRepo(connectionString);
                DateTime now = DateTime.UtcNow;
                // Midnight UTC on the first day of the current month, used as the fixed boundary
                // for the reporting window.
                DateTime monthStart = new DateTime(now.Year, now.Month, 1);

				// The window starts on the first of the previous month at midnight; AddMonths
				// rolls back into the previous year when the current month is January.
				string startDate = monthStart.AddMonths(-1).ToString("yyyy-MM-dd HH:mm:ss");
				// The end bound is one second before the current month begins, so the window
				// covers the whole previous month with no overlap into the current one.
				string endDate = monthStart.AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss");
                List<AssignedToUserDBO> distinctAssignedToUsersFromIncidents = repo.GetDistinctAssignedToUsersFromIncidents();
                foreach (var assigenedToUserDBO in distinctAssignedToUsersFromIncidents)
                {
                    List<IncidentDBO> resolvedIncidentsByUserIdOrgId = repo.GetResolvedIncidentsByUserIdOrgId(assigenedToUserDBO, startDate, endDate);
                    // A pair with no resolved incidents in the window gets no stats record at all.
                    if (resolvedIncidentsByUserIdOrgId != null && resolvedIncidentsByUserIdOrgId.Any())
                    {
                        FieldStaffStats fieldStaffStats = new FieldStaffStats()
                        {
                            UserId = assigenedToUserDBO.AssignedToUser,
                            OrganisationId = assigenedToUserDBO.OrganisationId,
                            TotalResolvedIncidents = resolvedIncidentsByUserIdOrgId.Count(),
                            IncidentsList = string.Join(", ", repo.GetTotalIncidentsForUserByUserIdOrgId(assigenedToUserDBO, startDate, endDate))
                        };
                        // Each span is rounded to whole days with Math.Round's default to-even
                        // rule, so 2.5 days becomes 2 and 3.5 becomes 4. Incidents missing either
                        // timestamp are left out of the day figures but still count in
                        // TotalResolvedIncidents.
                        var resolvedIncidents = resolvedIncidentsByUserIdOrgId
                       .Where(item => item.ResolvedOn.HasValue &&item.Created.HasValue)
                       .Select(item => (int)Math.Round((item.ResolvedOn.Value - item.Created.Value).TotalDays))
                       .ToList();
                        // Max, Min and Average throw on an empty list, which happens if every
                        // resolved incident lacks a date; the day figures are then left unset.
                        if (resolvedIncidents.Any())
                        {
                            fieldStaffStats.MaxResolvedDays = resolvedIncidents.Max();
                            fieldStaffStats.MinResolvedDays = resolvedIncidents.Min();
                            // The average is rounded up, so spans of 1 and 2 days average 1.5 and
                            // are stored as 2.
                            fieldStaffStats.AverageResolvedDays = Convert.ToInt32(Math.Ceiling(resolvedIncidents.Average()));
                            fieldStaffStats.TotalResolvedDays = resolvedIncidents.Sum();
                        }
                        repo.AddFieldstaffStats(fieldStaffStats);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not process fieldstaff stats");
                LogError(ex);
                return;
            }
            _logger.Debug($"## Ended fieldstaff stats execution ##");
        }
    }
}

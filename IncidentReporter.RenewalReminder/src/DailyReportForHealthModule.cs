/*
 * Builds, for one organisation, a map from user id to that user's draft Health records, driven by
 * report configurations. It looks up the Health module id by name and keeps only the
 * configurations for that module. For each one, it gathers the distinct user ids across all roles
 * and queries draft records filtered by that configuration's status ids. It then appends the
 * records into a single dictionary shared across configurations.
 */
using IncidentReporter.API.Handlers;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class DailyReportForHealthModule : PelrivoHelper
    {
        private readonly string _connectionString;

        public DailyReportForHealthModule(string connectionString = null)
        {
            // The CONNECTION_STRING setting is used only when the caller passes null or nothing.
            _connectionString = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        public Dictionary<int, List<HealthDraftReminderResponseDto>> ExecuteDailyReport(int orgId, List<ReportConfigurationDBO> configuration)
        {
            var healthRepo = new HealthRepo(_connectionString);
            var taltetorRepo = new TaltetorRepo(_connectionString);

            const string healthModuleName = "Health";
            var healthModuleId = taltetorRepo.GetMimetoModuleIdByModuleName(healthModuleName);

            var healthModuleConfigurations = configuration
                .Where(cfg => cfg.ModuleId == healthModuleId)
                .ToList();

            if (!healthModuleConfigurations.Any())
            {
                LogInfo("No report configuration found for Health Module; skipping Daily report generation.", null, nameof(ExecuteDailyReport));
                // Returns an empty dictionary rather than null, so callers can iterate the result
                // without a null check.
                return new Dictionary<int, List<HealthDraftReminderResponseDto>>();
            }

            var groupedByUser = new Dictionary<int, List<HealthDraftReminderResponseDto>>();

            foreach (var cfg in healthModuleConfigurations)
            {
                // Users from every role are flattened into one list. Users without an Id are
                // dropped, and a user listed under several roles is queried once: role lists {3,5}
                // and {5} give [3,5].
                var allUserIds = cfg.UsersByMimetoRoleId.Values
                    .SelectMany(list => list)
                    .Where(u => u.Id.HasValue)
                    .Select(u => u.Id.Value)
                    .Distinct()
                    .ToList();

                if (allUserIds == null || !allUserIds.Any())
                {
                    LogInfo("No users found for Health Daily report.", null, nameof(ExecuteDailyReport));
                    // A configuration with no users is skipped; later Health configurations are
                    // still processed.
                    continue;
                }

                var healthRecords = healthRepo.GetUsersWithDraftHealthRecords(orgId, allUserIds,cfg.PendingForSelfStatusIds);

                if (!healthRecords.Any())
                {
                    // Only this configuration is skipped; remaining configurations are still
                    // processed and results gathered so far are kept.
                    continue;
                }

                foreach (var record in healthRecords)
                {
                    // A user matched by several configurations gets the records from each appended
                    // to the same list, with no de-duplication between configurations.
                    if (!groupedByUser.ContainsKey(record.UserId))
                    {
                        groupedByUser[record.UserId] = new List<HealthDraftReminderResponseDto>();
                    }

                    groupedByUser[record.UserId].Add(record);
                }
            }

            return groupedByUser;
        }
    }
}

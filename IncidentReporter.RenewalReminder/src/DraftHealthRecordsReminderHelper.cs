/*
 * Sends reminders about draft health records. For each active organisation it reads the page-flag
 * JSON, takes the Health module's reminder settings (roles and record statuses), finds users in
 * those roles who have draft records in those statuses, and queues one notification event per
 * user. All organisations are handled in one pass. Any exception during a run ends the run, so
 * organisations not yet reached are skipped, and the exception is only logged.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class DraftHealthRecordsReminderHelper : PelrivoHelper
    {
        private readonly string _conn;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public DraftHealthRecordsReminderHelper(string connectionString = null)
        {
            // A null argument falls back to the CONNECTION_STRING setting, and every repository
            // built in a run shares this one string.
            _conn = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        
        /// Main orchestration method
        public async Task ExecuteDraftHealthRecordsReminder()
        {
            try
            {
                _logger.Info("Executing Draft Health Records Reminder...");

                var usersRepo = new UsersRepo(_conn);
                var orgRepo = new OrganisationRepo(_conn);
                var taltetorRepo = new TaltetorRepo(_conn);
                var healthRepo = new HealthRepo(_conn);

                var organisationIds = orgRepo.GetAllActiveOrganisations();
                // The Health module id is looked up once and reused to pick the matching page-flag
                // entry for every organisation.
                int healthModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Health");

                foreach (int orgId in organisationIds)
                {
                    var preferences = await orgRepo.GetOrganisationPreferences(orgId);
                    if (preferences?.PageFlags == null)
                    {
                        _logger.Info($"No preferences / flags for OrgId: {orgId}");
                        continue;
                    }

                    var config = GetDraftReminderConfig(preferences.PageFlags, healthModuleId);
                    // A null Roles or HealthRecordStatuses list makes ?.Count null, which does not
                    // equal 0. So only empty lists skip the organisation; missing lists get
                    // through this check.
                    if (config == null ||
                        config.Roles?.Count == 0 ||
                        config.HealthRecordStatuses?.Count == 0)
                    {
                        _logger.Info($"Draft reminder config missing for OrgId: {orgId}");
                        continue;
                    }

                    var roleUserIds =
                        await usersRepo.GetUserIdsByMimetoRoleIdsAsync(orgId, config.Roles);

                    // The user ids found for the configured roles go to the health query together
                    // with the statuses. Each result holds the user's id, email and draft record
                    // ids.
                    var eligibleUsers =
                        await healthRepo.GetUsersWithDraftHealthRecordsAsync(
                            orgId,
                            roleUserIds,
                            config.HealthRecordStatuses);

                    foreach (var user in eligibleUsers)
                    {
                        SendReminder(
                            orgId,
                            user.UserId,
                            user.Email,
                            user.DraftHealthRecordIds);
                    }
                }

                _logger.Info("Draft Health Records Reminder execution completed.");
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(ex, "Error occurred while executing Draft Health Records Reminder.");
            }
        }

        /// Extract Draft HR reminder config from PageFlags
        private DraftHealthRecordReminderConfig GetDraftReminderConfig(string pageFlagsJson, int moduleId)
        {
            if (string.IsNullOrWhiteSpace(pageFlagsJson))
                return null;

            // The page flags are read as a JSON array of loosely typed objects, and malformed JSON
            // throws here, which ends the whole run.
            var flags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(pageFlagsJson);

            // The first entry whose mimetoModuleId equals the Health module id wins; entries without
            // that key are skipped, but a value Convert.ToInt32 cannot parse throws and aborts the
            // run.
            var moduleFlag = flags?.FirstOrDefault(p =>
                p.TryGetValue("mimetoModuleId", out var id) &&
                Convert.ToInt32(id) == moduleId);

            if (moduleFlag != null && moduleFlag.ContainsKey("DraftHealthRecordReminderConfig"))
            {
                // The nested value comes back from the dictionary as an untyped JSON object, so it
                // is serialised again and then read into the typed config.
                var json = JsonConvert.SerializeObject(
                    moduleFlag["DraftHealthRecordReminderConfig"]);

                return JsonConvert.DeserializeObject<DraftHealthRecordReminderConfig>(json);
            }

            return null;
        }

        /// Send reminder notification
        private void SendReminder(
            int orgId,
            int userId,
            string email,
            List<int> draftHealthRecordIds)
        {
            var evt = new IncidentReporter.DAL.Models.Event(
                Events.DRAFT_HEALTH_RECORD_REMINDER.ToString());

            evt.Add("OrgId", orgId.ToString());
            evt.Add("UserId", userId.ToString());
            evt.Add("Email", email);
            // Event values are strings, so the ids are sent as a JSON array. For example, ids 12
            // and 15 become "[12,15]" with a count of "2".
            evt.Add("DraftHealthRecordIds",
                JsonConvert.SerializeObject(draftHealthRecordIds));
            evt.Add("DraftHealthRecordCount",
                draftHealthRecordIds.Count.ToString());

            // The topic name is read from app settings on every call.
            NsqHelper.AddToNSQ(
                evt,
                ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],
                true);

            _logger.Info(
                $"[Draft Reminder] OrgId={orgId}, UserId={userId}, Count={draftHealthRecordIds.Count}");
        }
    }
}

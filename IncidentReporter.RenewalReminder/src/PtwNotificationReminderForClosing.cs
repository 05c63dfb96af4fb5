/*
 * Finds permits to work that are nearing closure and queues two NSQ events on the same topic: one
 * for reminder notifications and one for push-notification reminders. Each organisation's
 * preferences JSON is parsed once. From it come three maps by organisation id: reminder minutes,
 * closable statuses and push-reminder minutes. FetchAllMatchingPTWs runs once per minutes map with
 * the same status map and the same captured UTC time. It gathers permits from every organisation
 * into one list, so each event carries permits for all organisations together.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class PtwNotificationReminderForClosing : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// A failure during setup or preference loading stops both events. Per-organisation fetch
        /// errors are logged inside FetchAllMatchingPTWs and do not stop the run.
        /// </summary>
        public void ExecutePtwNotificationReminderForClosing()
        {
            LogInfo("## Started PTW notification reminder for closing cron Execution ##");
            try
            {
                string connectionString = AppConfig.Get("CONNECTION_STRING");
                // One instant is captured so both passes measure the time to closure from the same
                // moment.
                DateTime currentDateTime = DateTime.UtcNow;
                using (MySqlConnection con = new MySqlConnection(connectionString))
                {
                    PtwRepo ptwRepo = new PtwRepo(connectionString);

                    var allOrgPrefs = ptwRepo.GetAllOrganisationPreferences();

                    var orgPreferences = GetValidPreferences(allOrgPrefs);

                    // Organisations without reminder minutes are absent from this map, so the
                    // first pass never queries them.
                    var reminderInMinutes = orgPreferences
                        .Where(p => p.Value.PtwReminderForClosingInMinutes.HasValue)
                        .ToDictionary(p => p.Key, p => p.Value.PtwReminderForClosingInMinutes.Value);

                    // Organisations with a null or empty status list are left out here. The fetch
                    // then passes null statuses for them.
                    var closableStatus = orgPreferences
                        .Where(p => p.Value.ClosableStatus != null && p.Value.ClosableStatus.Any())
                        .ToDictionary(p => p.Key, p => p.Value.ClosableStatus);

                    var reminderInMinutesForPushNotification = orgPreferences
                        .Where(p => p.Value.PtwReminderForClosingPushNotification.HasValue)
                        .ToDictionary(p => p.Key, p => p.Value.PtwReminderForClosingPushNotification.Value);

                    var allPtwRecords = FetchAllMatchingPTWs(ptwRepo, reminderInMinutes, closableStatus, currentDateTime);

                    // The event is only queued when at least one permit matched, and all
                    // organisations' permits go into a single payload.
                    if (allPtwRecords.Any())
                    {
                        var event_ = new Event(Models.Events.REMINDER_NOTIFICATION_FOR_PTW_CLOSURE.ToString());
                        event_.Add("PtwRecords", JsonConvert.SerializeObject(allPtwRecords));
                        _logger.Info("Pushing PTW records that are about to close to NSQ.");
                        _logger.Info("NotificationObject: {@Object}", event_);
                        NsqHelper.AddToNSQ(event_, ConfigurationManager.AppSettings["PTW_REMINDER_FOR_CLOSURE_TOPIC_NAME"], true);
                    }
                    else
                    {
                        _logger.Info("No PTWs matched the reminder criteria.");
                    }

                    // Uses the same statuses but the push-reminder minutes, so a permit can appear
                    // in both events.
                    var allReminderPushNotification = FetchAllMatchingPTWs(ptwRepo, reminderInMinutesForPushNotification, closableStatus, currentDateTime);

                    if (allReminderPushNotification.Any())
                    {
                        var reminderEvent = new Event(Models.Events.REMINDER_PUSH_NOTIFICATION_FOR_PTW_CLOSURE.ToString());
                        reminderEvent.Add("PtwRecords", JsonConvert.SerializeObject(allReminderPushNotification));
                        _logger.Info("Pushing PTW records for push notification reminder to NSQ.");
                        _logger.Info("NotificationObject: {@Object}", reminderEvent);
                        NsqHelper.AddToNSQ(reminderEvent, ConfigurationManager.AppSettings["PTW_REMINDER_FOR_CLOSURE_TOPIC_NAME"], true);
                    }
                    else
                    {
                        _logger.Info("No PTWs matched the push notification reminder criteria.");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Could not process reminder notification for PTW closure execution.");
                _exceptionLogger.Error(e);
            }
            LogInfo("## Ended reminder notification for PTW closure execution ##");
        }

        /// <summary>
        /// Besides building the map, stores each parsed object on the input row's PreferenceForPtw.
        /// A duplicate organisation id overwrites the earlier entry. Only the exception message is
        /// logged for bad JSON, not the full exception.
        /// </summary>
        private Dictionary<int, PtwPreferences> GetValidPreferences(List<PtwOrganisationPreference> allOrgPreferences)
        {
            var orgIdToPreferencesDict = new Dictionary<int, PtwPreferences>();

            foreach (var org in allOrgPreferences)
            {
                if (string.IsNullOrWhiteSpace(org.PtwPreferences))
                    continue;

                try
                {
                    var preferences = JsonConvert.DeserializeObject<PtwPreferences>(org.PtwPreferences);

                    if (preferences != null)
                    {
                        org.PreferenceForPtw = preferences;
                        orgIdToPreferencesDict[org.OrganisationId] = preferences;
                    }
                }
                catch (Exception ex)
                {
                    _exceptionLogger.Warn($"Invalid JSON for OrgId: {org.OrganisationId}. Skipping. Error: {ex.Message}");
                }
            }

            return orgIdToPreferencesDict;
        }

        /// <summary>
        /// Fetches all permits that match the closing criteria.
        /// Accumulates results across all organisations before returning.
        /// </summary>
        private List<PermitToWorkDBO> FetchAllMatchingPTWs(
            PtwRepo repo,
            Dictionary<int, int> reminderDict,
            Dictionary<int, List<int>> closableStatusDict,
            DateTime currentDateTime)
        {
            var allPermits = new List<PermitToWorkDBO>();

            // Only organisations with a minutes value are queried. Statuses are null when the
            // organisation has no closable list. A null or empty result adds nothing, and an
            // exception skips just that organisation.
            foreach (var orgId in reminderDict.Keys)
            {
                try
                {
                    int reminderMinutes = reminderDict[orgId];

                    var statuses = closableStatusDict.ContainsKey(orgId)
                        ? closableStatusDict[orgId]
                        : null;

                    var ptws = repo.FetchPtwThatAreGoingToBeClosedAfterSomeTime(
                        orgId,
                        reminderMinutes,
                        currentDateTime,
                        statuses);

                    if (ptws != null && ptws.Any())
                    {
                        _logger.Info($"Fetched {ptws.Count} PTW(s) for OrgId {orgId}");
                        allPermits.AddRange(ptws);
                    }
                }
                catch (Exception ex)
                {
                    _exceptionLogger.Error(ex, $"Error while fetching PTWs for OrgId {orgId}");
                }
            }

            return allPermits;
        }
    }
}

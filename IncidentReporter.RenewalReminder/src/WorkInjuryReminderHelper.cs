/*
 * Runs a scheduled pass over active organisations and, for each one whose Incident Management page
 * flags turn on supervisor alerts, pushes one queue event per eligible supervisor row. The
 * constructor builds the three repositories on one shared connection kept in fields, and both
 * methods use them. WorkInjuryReminderExecution reads each organisation's preferences, decides
 * whether alerts apply and with what time gap, and hands off to ProcessWorkInjuryReminderForOrg.
 * That method fetches the rows, publishes the events and then records the alert time for those
 * incidents. A failure in one organisation's flag handling or processing is logged and the loop
 * moves on, while a failure outside that inner block ends the run.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using RequestParams = IncidentReporter.API.Models.RequestParams;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Sends supervisor alerts for work-injury incidents in organisations whose Incident Management
    /// page flags enable it.
    /// </summary>
    public class WorkInjuryReminderHelper : PelrivoHelper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");
        private readonly OrganisationRepo organisationRepo;
        private readonly IncidentManagementRepo incidentManagementRepo;
        private readonly TaltetorRepo taltetorRepo;
        /// <summary>
        /// Static, so the connection string is read once when the class is first used and is shared
        /// by every instance.
        /// </summary>
        private static readonly string _connectionString = AppConfig.Get("CONNECTION_STRING");
        private MySqlConnection _conn;
        private RequestParams _currentUserDetails;
        /// <summary>
        /// All three repositories share one connection that this class opens and never disposes.
        /// </summary>
        public WorkInjuryReminderHelper()
        {
            _conn = new MySqlConnection(_connectionString);
            taltetorRepo = new TaltetorRepo(_conn);
            incidentManagementRepo = new IncidentManagementRepo(_conn);
            organisationRepo = new OrganisationRepo(_conn);
        }
        /// <summary>
        /// Exceptions raised after the first await surface only through the catch below.
        /// </summary>
        public async Task WorkInjuryReminderExecution()
        {
            try
            {
                _logger.Debug("## Started Cron Execution ##");
                var orgIds = organisationRepo.GetAllActiveOrganisations();
                // Looked up once per run and compared against the mimetoModuleId in every
                // organisation's page flags.
                var incidentManagementModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Incident Management");

                foreach (var orgId in orgIds)
                {
                    // Awaited one organisation at a time; a failure here is outside the inner try,
                    // so it ends the whole run rather than skipping one organisation.
                    var preferences = await organisationRepo.GetOrganisationPreferences(orgId);

                    // Organisations without preferences or with empty flags are skipped with a
                    // warning before any JSON is parsed.
                    if (preferences == null || string.IsNullOrEmpty(preferences.PageFlags))
                    {
                        _logger.Warn($"Organisation preferences or page flags are null for OrgId: {orgId}");
                        continue;
                    }

                    try
                    {
                        // PageFlags holds a JSON array of objects; the entry whose mimetoModuleId matches
                        // the Incident Management module supplies the settings.
                        var pageFlagsList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);

                        if (pageFlagsList == null || pageFlagsList.Count == 0)
                        {
                            _logger.Warn($"Page flags deserialization resulted in null or empty list for OrgId: {orgId}");
                            continue;
                        }

                        // Only the first entry whose mimetoModuleId converts to the module id is
                        // used. Json.NET yields integers as long, which Convert.ToInt32 accepts. A
                        // value that cannot convert throws, and the inner catch then skips this
                        // organisation.
                        var supervisorAlertConfigData = pageFlagsList.FirstOrDefault(p =>
                            p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == incidentManagementModuleId
                        );

                        bool isSupervisorAlertSetting = false;
                        // Defaults to 8 hours when there is no matching entry or the key is absent;
                        // alerts stay off unless EnableSupervisorAlert is true.
                        int supervisorAlertTimeGapHours = 8;

                        if (supervisorAlertConfigData != null)
                        {
                            // Convert.ToBoolean accepts a JSON boolean or the strings "true" and
                            // "false"; any other value throws and is caught below.
                            isSupervisorAlertSetting = supervisorAlertConfigData.ContainsKey("EnableSupervisorAlert")
                                ? Convert.ToBoolean(supervisorAlertConfigData["EnableSupervisorAlert"])
                                : false;

                            supervisorAlertTimeGapHours = supervisorAlertConfigData.ContainsKey("SupervisorAlertTimeGapHours")
                                ? Convert.ToInt32(supervisorAlertConfigData["SupervisorAlertTimeGapHours"])
                                : 8;
                        }

                        // For example, an entry with EnableSupervisorAlert true and
                        // SupervisorAlertTimeGapHours 4 processes the organisation with a 4-hour
                        // gap. With the flag false, nothing is sent or updated for it.
                        if (isSupervisorAlertSetting)
                        {
                            ProcessWorkInjuryReminderForOrg(orgId, supervisorAlertTimeGapHours);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The warning names the organisation, while LogError records the full
                        // exception.
                        _logger.Warn($"Could not process supervisor work injury alert for OrgId: {orgId}");
                        LogError(ex, methodNameOrCallerName: nameof(WorkInjuryReminderExecution));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not process supervisor work injury alert cron");
                LogError(ex, methodNameOrCallerName: nameof(WorkInjuryReminderExecution));
                // Returning here skips the closing debug message, so its absence in the log marks
                // a failed run.
                return;
            }

            _logger.Debug("## Ended supervisor work injury alert cron ##");
        }

        private void ProcessWorkInjuryReminderForOrg(int orgId, int supervisorAlertTimeGapHours)
        {

            // Taken once and used both for selecting rows and for stamping them, so the recorded
            // alert time matches the time used in the query.
            var currentUtcTime = DateTime.UtcNow;

            // Get incidents eligible for supervisor alert
            var escalatedSupervisors = incidentManagementRepo.GetSupervisorIdForAlert(orgId, currentUtcTime, supervisorAlertTimeGapHours);

            // This dereferences the result before the null check below, so a null result throws
            // here.
            var incidentIds = escalatedSupervisors.Select(id => id.IncidentId).ToList();

            // The update after this block runs even when no rows came back, and then it receives
            // an empty id list.
            if (escalatedSupervisors != null && escalatedSupervisors.Any())
            {
                // Despite its name, each item is a row carrying UserId, OrgId and IncidentId. One
                // event is built per row, so an incident with several supervisor rows yields
                // several events.
                foreach (var incidentId in escalatedSupervisors)
                {
                    var notificationObject = new IncidentReporter.DAL.Models.Event(API.Models.Events.SUPERVISOR_ALERT_WORKPLACE_INJURY_INCIDENT.ToString());
                    notificationObject.Add("UserId", incidentId.UserId.ToString());
                    notificationObject.Add("OrgId", incidentId.OrgId.ToString());
                    notificationObject.Add("IncidentId", incidentId.IncidentId.ToString());

                    LogInfo("Pushing supervisor work injury incident alert event to NSQ",
                        methodNameOrCallerName: nameof(ProcessWorkInjuryReminderForOrg));

                    LogInfo("NotificationObject: {@Object}", notificationObject,
                        methodNameOrCallerName: nameof(ProcessWorkInjuryReminderForOrg));

                    // Each event is pushed on its own, so a failure partway leaves earlier events
                    // sent and skips the timestamp update for every row.
                    NsqHelper.AddToNSQ(
                        notificationObject,
                        ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],
                        true
                    );
                }

                // The count is of rows pushed, not of distinct incidents.
                LogInfo($"Total supervisor work injury alerts pushed to NSQ: {escalatedSupervisors.Count}",
                    methodNameOrCallerName: nameof(ProcessWorkInjuryReminderForOrg));
            }

            // Update last alert sent time for processed incidents
            incidentManagementRepo.UpdateLastAlertSentOn(incidentIds, currentUtcTime);
        }
    }
}

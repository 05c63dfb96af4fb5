/*
 * Escalates incidents that stay unhandled to successive reporting managers, one organisation at a
 * time, and queues a notification for each step. ExecuteSafetyAlertEscalation reads each active
 * organisation's page flags and takes the escalation settings from the Tickets module entry. For
 * each organisation it first opens level 1 rows for the incidents the repository reports as
 * needing one, then advances or closes the rows that have fallen due. Each level is stored as its
 * own row whose NextEscalationAt is the escalation time plus the configured hours. Errors are
 * caught and logged at the run, step and notification level, so ExecuteSafetyAlertEscalation
 * itself does not throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Handlers;
using System.Configuration;
using IncidentReporter.RenewalReminder.Models;
using Newtonsoft.Json;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Apart from the connection string and the shared logger, no state is kept between runs,
    /// because each call to ExecuteSafetyAlertEscalation builds its own repositories.
    /// </summary>
    public class SafetyAlertEscalationHelper : PelrivoHelper
    {
        /// <summary>
        /// One logger is shared by all instances, and every message carries the
        /// [SafetyAlertEscalation] prefix so this job's lines can be filtered together.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly string _conn;

        /// <summary>
        /// A null argument falls back to the CONNECTION_STRING value from AppConfig, and whichever
        /// string is chosen goes to every repository the job creates.
        /// </summary>
        public SafetyAlertEscalationHelper(string connectionString = null)
        {
            _conn = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        public async Task ExecuteSafetyAlertEscalation()
        {
            try
            {
                _logger.Info("[SafetyAlertEscalation] Starting safety alert escalation process");

                // The repositories are created once per run and passed down to both steps for
                // every organisation.
                var orgRepo = new OrganisationRepo(_conn);
                var taltetorRepo = new TaltetorRepo(_conn);
                var incidentsRepo = new IncidentsRepo(_conn);
                var usersRepo = new UsersRepo(_conn);

                // Get SYSTEM_USER_ID
                int systemUserId = usersRepo.GetUserIdByUserUid("SYSTEM_USER_001");

                // systemUserId, resolved just above, is written as CreatedBy on new rows and
                // passed to every status update, so each change this job makes is attributed to
                // that account.
                var activeOrgIds = orgRepo.GetAllActiveOrganisations();
                // The module id is looked up once by name and then used to pick each
                // organisation's Tickets entry out of its page flags.
                var ticketModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");

                // Organisations are handled one after another. An exception from the preferences
                // lookup is not caught inside the loop, so it ends the run for all remaining
                // organisations, while errors inside the two steps are logged and the loop moves
                // on.
                foreach (var orgId in activeOrgIds)
                {
                    var preferences = await orgRepo.GetOrganisationPreferences(orgId);
                    if (preferences == null || string.IsNullOrEmpty(preferences.PageFlags))
                    {
                        _logger.Warn($"[SafetyAlertEscalation] No preferences or page flags found for OrgId: {orgId}");
                        continue;
                    }

                    var escalationConfig = GetEscalationConfig(preferences.PageFlags, ticketModuleId);
                    // A null config (no Tickets entry, no config key or JSON that fails to parse)
                    // and a disabled config are treated alike: the organisation is skipped without
                    // a warning, unlike missing preferences, which are logged.
                    if (escalationConfig == null || !escalationConfig.Enable)
                    {
                        continue;
                    }

                    _logger.Info($"[SafetyAlertEscalation] Escalation config for OrgId {orgId}: Levels={escalationConfig.Levels}, Hours={escalationConfig.Hours}, " +
                        $"SiteIds={string.Join(",", escalationConfig.SiteIds)}");
                    // The time is read once per organisation, before any rows are created, and is
                    // the cut-off passed to the due-escalation query.
                    DateTime currentUtcTime = DateTime.UtcNow;

                    // Creation runs before processing. A row created here gets NextEscalationAt =
                    // now + Hours, so whenever Hours is positive its due time lies after
                    // currentUtcTime.
                    await CreateInitialEscalations(orgId, escalationConfig, incidentsRepo, usersRepo, systemUserId);
                    await ProcessPendingEscalations(orgId, escalationConfig, incidentsRepo, usersRepo, currentUtcTime, systemUserId);
                }

                _logger.Info("[SafetyAlertEscalation] Completed safety alert escalation process");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[SafetyAlertEscalation] Error in safety alert escalation");
            }
        }

        /// <summary>
        /// Opens level 1 for each incident the repository returns for the configured statuses,
        /// hours and sites. The incident's supervisor becomes the sender and the first of that
        /// supervisor's reporting managers becomes the recipient. An exception stops the remaining
        /// incidents of this organisation and is only logged.
        /// </summary>
        private async Task CreateInitialEscalations(
            int orgId,
            SafetyAlertEscalationConfig config,
            IncidentsRepo incidentsRepo,
            UsersRepo usersRepo,
            int systemUserId)
        {
            try
            {
                var incidents = await incidentsRepo.GetIncidentsNeedingEscalationAsync(orgId, config.StatusIds, config.Hours, config.SiteIds);

                _logger.Info($"[SafetyAlertEscalation] Found {incidents.Count} " +
                    $"incidents needing initial escalation for OrgId: {orgId}");

                foreach (var incident in incidents)
                {
                    if (!incident.SupervisorId.HasValue)
                    {
                        _logger.Warn($"[SafetyAlertEscalation] Incident {incident.IncidentUid} has no assignee, skipping");
                        continue;
                    }

                    var reportingManagers = usersRepo.GetUserReportingManagers(orgId, incident.SupervisorId.Value);
                    // With no manager there is no row and no notification, and unlike the
                    // missing-supervisor case nothing is logged.
                    if (reportingManagers == null || reportingManagers.Count == 0)
                        continue;

                    var reportingManager = reportingManagers.FirstOrDefault(); // Get first manager
                    // Example: with Hours = 24 and a run at 09:00 UTC, the row's NextEscalationAt
                    // becomes 09:00 UTC on the next day.
                    DateTime nextEscalationTime = DateTime.UtcNow.AddHours(config.Hours);

                    var escalation = new IncidentEscalationDbo
                    {
                        IncidentId = incident.IncidentId,
                        OrgId = orgId,
                        EscalationLevel = 1,
                        EscalatedFromUserId = incident.SupervisorId.Value,
                        EscalatedToUserId = reportingManager.ReportingManagerUserId,
                        EscalatedAt = DateTime.UtcNow,
                        NextEscalationAt = nextEscalationTime,
                        EscalationStatus = EscalationStatus.Pending,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = systemUserId,
                        ModifiedOn = null,
                        ModifiedBy = null,
                        Status = (int)RecordStatus.Active
                    };

                    // The row is inserted before the notification is sent. A failed send is only
                    // logged inside SendEscalationNotification, so the row stays in place without
                    // a matching message.
                    int escalationId = await incidentsRepo.InsertIncidentEscalationAsync(escalation);
                    SendEscalationNotification(incident.IncidentId, incident.IncidentUid, orgId, reportingManager.ReportingManagerUserId, 1);

                    _logger.Info($"[SafetyAlertEscalation] Created Level 1 escalation incident " +
                        $"{incident.IncidentUid}, EscalationId: {escalationId}");
                }
                return;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[SafetyAlertEscalation] Error in " + $"CreateInitialEscalations for OrgId: {orgId}");
            }
        }

        /// <summary>
        /// Handles the rows the repository returns as due for this organisation and its sites. A
        /// row is closed as Resolved when its incident has left the configured statuses. It is
        /// closed as MaxLevelReached at the level limit or at the top of the management chain. It
        /// is left as it is when it has no recipient. Otherwise it is passed one level up.
        /// </summary>
        private async Task ProcessPendingEscalations(
            int orgId,
            SafetyAlertEscalationConfig config,
            IncidentsRepo incidentsRepo,
            UsersRepo usersRepo,
            DateTime currentUtcTime,
            int systemUserId)
        {
            try
            {
                var pendingEscalations = await incidentsRepo.GetPendingIncidentEscalationsAsync(orgId, currentUtcTime, config.SiteIds);

                _logger.Info($"[SafetyAlertEscalation] Found {pendingEscalations.Count}" +
                    $" pending escalations due for OrgId: {orgId}");

                // The try block wraps the whole loop, so an exception on one row stops the
                // remaining due rows of this organisation until the next run.
                foreach (var escalation in pendingEscalations)
                {
                    // The status is checked again here because the ticket may have changed since
                    // the escalation was created. A ticket that has left the configured statuses
                    // gets Resolved instead of passing to the next manager.
                    if (!config.StatusIds.Contains(escalation.StatusId))
                    {
                        _logger.Info($"[SafetyAlertEscalation] Incident {escalation.IncidentUid} " +
                            $"is no longer in eligible status (Current StatusId: {escalation.StatusId}). " +
                            $"Stopping escalation.");

                        await incidentsRepo.UpdateIncidentEscalationStatusAsync(
                            escalation.Id,
                            EscalationStatus.Resolved,
                            systemUserId);
                        continue;
                    }

                    // Levels counts levels, not steps: with Levels = 3, a level 3 escalation that
                    // falls due is closed as MaxLevelReached, never moved on, so Levels = 1 means only
                    // the first manager is ever notified.
                    if (escalation.EscalationLevel >= config.Levels)
                    {
                        _logger.Info($"[SafetyAlertEscalation] Max escalation level reached for " +
                            $"incident {escalation.IncidentUid}");

                        await incidentsRepo.UpdateIncidentEscalationStatusAsync(
                            escalation.Id,
                            EscalationStatus.MaxLevelReached,
                            systemUserId);
                        continue;
                    }

                    // A row without a recipient is neither advanced nor closed, so its status is
                    // left unchanged.
                    if (!escalation.EscalatedToUserId.HasValue)
                    {
                        _logger.Warn($"[SafetyAlertEscalation] No escalated_to_user for incident " +
                            $"{escalation.IncidentUid}, cannot escalate further");
                        continue;
                    }

                    var reportingManagers = usersRepo.GetUserReportingManagers(orgId, escalation.EscalatedToUserId.Value);
                    // When the current recipient has no manager the chain has reached its top, so
                    // the escalation is closed as MaxLevelReached rather than left due and checked again
                    // on every run.
                    if (reportingManagers == null || reportingManagers.Count == 0)
                    {
                        _logger.Warn($"[SafetyAlertEscalation] manager not found for user" +
                            $"{escalation.EscalatedToUserId.Value}");

                        await incidentsRepo.UpdateIncidentEscalationStatusAsync(
                            escalation.Id,
                            EscalationStatus.MaxLevelReached,
                            systemUserId);
                        continue;
                    }

                    var reportingManager = reportingManagers.FirstOrDefault(); // Get first manager
                    // The new row's level is the old level plus one, and the old recipient becomes
                    // EscalatedFromUserId, so sender and recipient move up the chain together.
                    // With Levels = 3, a due level 1 row yields level 2 and a due level 2 row
                    // yields level 3.
                    int nextLevel = escalation.EscalationLevel + 1;

                    // Here the notification goes out before the new row is inserted, which is the
                    // reverse of the creation step. SendEscalationNotification swallows its own
                    // errors, so a failed send does not stop the insert.
                    SendEscalationNotification(
                        escalation.IncidentId,
                        escalation.IncidentUid,
                        orgId,
                        reportingManager.ReportingManagerUserId,
                        nextLevel);

                    // Each level is a new row and the old one is marked Resolved, so the history
                    // keeps one row per manager. The new row is inserted before the old one is
                    // closed. If the status update fails, the old row stays pending, and on the
                    // next run another level would be inserted and another notification sent.
                    var nextEscalation = new IncidentEscalationDbo
                    {
                        IncidentId = escalation.IncidentId,
                        OrgId = orgId,
                        EscalationLevel = nextLevel,
                        EscalatedFromUserId = escalation.EscalatedToUserId.Value,
                        EscalatedToUserId = reportingManager.ReportingManagerUserId,
                        EscalatedAt = DateTime.UtcNow,
                        NextEscalationAt = DateTime.UtcNow.AddHours(config.Hours),
                        EscalationStatus = EscalationStatus.Pending,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = systemUserId,
                        ModifiedOn = null,
                        ModifiedBy = null,
                        Status = (int)RecordStatus.Active
                    };

                    await incidentsRepo.InsertIncidentEscalationAsync(nextEscalation);
                    // Resolved also marks an escalation that was passed upward, so it does not only
                    // mean the ticket left the eligible statuses.
                    await incidentsRepo.UpdateIncidentEscalationStatusAsync(
                        escalation.Id,
                        EscalationStatus.Resolved,
                        systemUserId);

                    _logger.Info($"[SafetyAlertEscalation] Escalated incident " +
                        $"{escalation.IncidentUid} to level {nextLevel}");
                }
                return;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[SafetyAlertEscalation] Error in " + $"ProcessPendingEscalations for OrgId: {orgId}");
            }
        }

        /// <summary>
        /// Builds a SAFETY_ALERT_ESCALATION_NOTIFICATION event with the ids and the level as string
        /// fields, then queues it on the topic named by the NOTIFICATIONS_TOPIC_NAME app setting.
        /// Any exception, including one from the queue call, is logged and swallowed, so callers
        /// never learn whether a send failed.
        /// </summary>
        private static void SendEscalationNotification(
            int incidentId,
            string incidentUid,
            int orgId,
            int escalatedToUserId,
            int escalationLevel)
        {
            try
            {
                var notification = new Event(Events.SAFETY_ALERT_ESCALATION_NOTIFICATION.ToString());
                notification.Add("IncidentId", incidentId.ToString());
                notification.Add("IncidentUid", incidentUid);
                notification.Add("OrgId", orgId.ToString());
                // The recipient is sent under the key UserId, and the user the escalation came
                // from is not part of the event.
                notification.Add("UserId", escalatedToUserId.ToString());
                notification.Add("EscalationLevel", escalationLevel.ToString());

                // The topic name is read from AppSettings on every call, unlike the connection
                // string, which is fixed when the helper is built.
                NsqHelper.AddToNSQ(
                    notification,
                    ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],
                    true);

                _logger.Info($"[SafetyAlertEscalation] Notification sent for " +
                    $"incident {incidentUid} (Level {escalationLevel})");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"[SafetyAlertEscalation] Error sending notification for incident {incidentUid}");
            }
        }

        /// <summary>
        /// PageFlags is a JSON array of objects. The config is read from the first object whose
        /// mimetoModuleId equals the Tickets module id. Any parse failure returns null, so that
        /// organisation is skipped for the run.
        /// </summary>
        private static SafetyAlertEscalationConfig GetEscalationConfig(string pageFlagsJson, int moduleId)
        {
            try
            {
                // Deserialising into dictionaries of object leaves Json.NET values: numbers become
                // primitives that Convert.ToInt32 accepts, and nested objects stay JSON tokens. A
                // top-level object instead of an array throws and ends in the catch.
                var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(pageFlagsJson);
                if (pageFlags == null || pageFlags.Count == 0)
                    return null;

                // Entries without the key are passed over. An entry before the match whose id
                // cannot be converted to an int throws, and the catch then drops the whole config
                // even though a later entry would have matched.
                var ticketConfig = pageFlags.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") &&
                    Convert.ToInt32(p["mimetoModuleId"]) == moduleId);
                if (ticketConfig == null)
                    return null;

                if (!ticketConfig.ContainsKey("SafetyAlertEscalationConfig"))
                {
                    _logger.Warn("[SafetyAlertEscalation] SafetyAlertEscalationConfig not found in page flags");
                    return null;
                }

                // The nested value is a JSON token rather than the typed class, so it is written
                // back to JSON and read again as a SafetyAlertEscalationConfig. A JSON null here
                // yields a null config, which the caller treats like a disabled one.
                return JsonConvert.DeserializeObject<SafetyAlertEscalationConfig>
                    (JsonConvert.SerializeObject(ticketConfig["SafetyAlertEscalationConfig"]));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[SafetyAlertEscalation] Error parsing escalation config");
                return null;
            }
        }
    }
}

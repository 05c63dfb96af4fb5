/*
 * Sends one batched reminder about permits to work that have stayed with the same person longer
 * than their organisation's configured interval. Organisation preferences are parsed into a map of
 * organisation id to minutes. For each enabled organisation, the repository returns matching
 * permits, which are marked as notified at once. Each permit's current status then decides which
 * user it is waiting on. Records from every organisation go as one JSON array inside a single
 * Event pushed to the notifications NSQ topic. Bad preference JSON and errors for one organisation
 * are logged and skipped; any other error ends the run after logging.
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

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Reminds the person who PTW is CURRENTLY PENDING WITH, about a PTW that they
    /// have not acted on. Reminder is controlled by the organisation level setting
    /// PtwPreferences.PtwPendingWithReminderInMinutes (org-level only).
    /// </summary>
    public class PtwPendingWithReminderHelper : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Serialised as is into the event payload, so these property names become the JSON field
        /// names the event consumer receives.
        /// </summary>
        private class PendingWithReminderRecord
        {
            public int? PtwId { get; set; }
            public int? OrganisationId { get; set; }
            public string PermitToWorkUId { get; set; }
            public string WorkLocation { get; set; }
            public string SiteName { get; set; }
            public string JobTypes { get; set; }
            public int PtwStatusId { get; set; }
            public DateTime? StatusUpdatedOn { get; set; }
            public int PendingWithUserId { get; set; }
            public int ReminderInMinutes { get; set; }
        }

        public void ExecutePtwPendingWithReminder()
        {
            LogInfo("## Started PTW pending-with reminder cron execution ##", null, "ExecutePtwPendingWithReminder");

            try
            {
                string conStr = AppConfig.Get("CONNECTION_STRING");
                // One timestamp is taken before the loop, so every organisation's query uses the
                // same reference time.
                DateTime now = DateTime.UtcNow;

                PtwRepo ptwRepo = new PtwRepo(conStr);

                List<PtwOrganisationPreference> allOrgPreferences = ptwRepo.GetAllOrganisationPreferences();

                Dictionary<int, int> enabledOrgIntervals = BuildEnabledOrgIntervalMap(allOrgPreferences);

                // Organisations without a positive interval are never queried.
                if (!enabledOrgIntervals.Any())
                {
                    _logger.Info("No organisations have PtwPendingWithReminderInMinutes configured. Skipping.");
                    return;
                }

                List<PendingWithReminderRecord> recordsToNotify = new List<PendingWithReminderRecord>();

                foreach (KeyValuePair<int, int> kvp in enabledOrgIntervals)
                {
                    int organisationId = kvp.Key;
                    int reminderInMinutes = kvp.Value;

                    try
                    {
                        List<PermitToWorkDBO> ptws = ptwRepo.FetchPtwsPendingWithReminder(
                            organisationId,
                            reminderInMinutes,
                            now);

                        if (ptws == null || !ptws.Any())
                        {
                            continue;
                        }

                        // Permits with a null Id are not marked but are still handled below.
                        // Marking happens before records are built and before the single push at
                        // the end. It also covers permits later skipped for having no resolvable
                        // user, and a failure after this point does not undo the marks.
                        List<int> idsToMark = ptws.Where(p => p.Id.HasValue).Select(p => p.Id.Value).ToList();
                        ptwRepo.MarkPendingNotificationSent(idsToMark);

                        foreach (PermitToWorkDBO ptw in ptws)
                        {
                            int? pendingWithUserId = ResolvePendingWithUserId(ptw);

                            if (pendingWithUserId == null)
                            {
                                _logger.Info($"PTW {ptw.PermitToWorkUId}: no pending-with user could be resolved for status {ptw.PermitToWorkStatus}; skipping.");
                                continue;
                            }

                            recordsToNotify.Add(new PendingWithReminderRecord
                            {
                                PtwId = ptw.Id,
                                OrganisationId = ptw.OrganisationId,
                                PermitToWorkUId = ptw.PermitToWorkUId,
                                WorkLocation = ptw.WorkLocation,
                                SiteName = ptw.SiteName,
                                JobTypes = ptw.StringJobTypeNames,
                                PtwStatusId = (int)ptw.PermitToWorkStatus,
                                StatusUpdatedOn = ptw.StatusUpdatedOn,
                                PendingWithUserId = pendingWithUserId.Value,
                                ReminderInMinutes = reminderInMinutes
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one organisation loses only that organisation's records;
                        // records already collected for earlier organisations are still pushed.
                        _exceptionLogger.Error(ex, $"Error fetching pending-with PTWs for OrgId {organisationId}.");
                    }
                }

                if (!recordsToNotify.Any())
                {
                    _logger.Info("No PTWs matched the pending-with reminder criteria for this run.");
                    return;
                }

                // All records from every organisation go into one event under the key
                // PtwPendingWithRecords, stored as a serialised JSON string, not one event per
                // organisation or per user.
                Event notificationObject = new Event(Models.Events.REMINDER_PUSH_NOTIFICATION_FOR_PTW_PENDING_WITH.ToString());
                notificationObject.Add("PtwPendingWithRecords", JsonConvert.SerializeObject(recordsToNotify));

                _logger.Info($"Pushing {recordsToNotify.Count} pending-with reminder record(s) to NSQ.");
                // {@Object} is an NLog structured-logging placeholder that captures the whole
                // event object, so the full payload ends up in the log.
                _logger.Info("NotificationObject: {@Object}", notificationObject);

                // The topic name comes from ConfigurationManager.AppSettings, while the other
                // settings in this class come from AppConfig.Get.
                NsqHelper.AddToNSQ(
                    notificationObject,
                    ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],
                    true);
            }
            catch (Exception ex)
            {
                _logger.Error("Could not process PTW pending-with reminder cron execution.");
                _exceptionLogger.Error(ex);
            }

            // The two early returns above skip this end marker; a caught exception still reaches
            // it.
            LogInfo("## Ended PTW pending-with reminder cron execution ##", null, "ExecutePtwPendingWithReminder");
        }

        /// <summary>
        /// Returns a map of org-id -> interval for every organisation that has the feature configured.
        /// </summary>
        private Dictionary<int, int> BuildEnabledOrgIntervalMap(List<PtwOrganisationPreference> allOrgPreferences)
        {
            Dictionary<int, int> map = new Dictionary<int, int>();

            if (allOrgPreferences == null)
            {
                return map;
            }

            foreach (PtwOrganisationPreference pref in allOrgPreferences)
            {
                if (string.IsNullOrWhiteSpace(pref.PtwPreferences))
                {
                    continue;
                }

                try
                {
                    // Example: a preference of {"PtwPendingWithReminderInMinutes":60} maps the
                    // organisation to 60. A missing, zero or negative value leaves the
                    // organisation out, and malformed JSON is logged and skipped.
                    PtwPreferences preferences = JsonConvert.DeserializeObject<PtwPreferences>(pref.PtwPreferences);

                    if (preferences != null
                        && preferences.PtwPendingWithReminderInMinutes.HasValue
                        && preferences.PtwPendingWithReminderInMinutes.Value > 0)
                    {
                        // Assigning through the indexer means a duplicate OrganisationId keeps the
                        // later row's interval instead of throwing.
                        map[pref.OrganisationId] = preferences.PtwPendingWithReminderInMinutes.Value;
                    }
                }
                catch (Exception ex)
                {
                    _exceptionLogger.Warn($"Invalid PtwPreferences JSON for OrgId {pref.OrganisationId}. Skipping. Error: {ex.Message}");
                }
            }

            return map;
        }

        /// <summary>
        /// Resolves the user currently pending with the PTW, by current status.
        /// </summary>
        private static int? ResolvePendingWithUserId(PermitToWorkDBO ptw)
        {
            // When the expected assignee for a status group is null, the code falls back to the
            // next role down the chain. For example, a Requested permit with no issuer but an
            // approver returns the approver's id.
            switch (ptw.PermitToWorkStatus)
            {
                // Pending with Issuer
                case WorkPermitStatus.Requested:
                case WorkPermitStatus.ExtRequested:
                case WorkPermitStatus.ValidationRequested:
                    return ptw.IssuerAssignedTo ?? ptw.ApproverAssignedTo ?? ptw.ReviewerAssignedTo;

                // Pending with Approver
                case WorkPermitStatus.Issued:
                case WorkPermitStatus.ExtIssued:
                case WorkPermitStatus.ValidationIssued:
                    return ptw.ApproverAssignedTo ?? ptw.ReviewerAssignedTo;

                // Pending with Reviewer
                case WorkPermitStatus.Approved:
                case WorkPermitStatus.ExtApproved:
                    return ptw.ReviewerAssignedTo;

                // Pending with PTW Initiator
                case WorkPermitStatus.RequestAgain:
                    // A permit to be requested again goes back to the requester, with no fallback.
                    return ptw.RequestedBy;

                // Any other status returns null, and the caller skips that permit, which by then
                // has already been marked as notified.
                default:
                    return null;
            }
        }
    }
}

/*
 * Runs one pass of automatic status changes for permits to work in organisations whose preferences
 * enable auto suspension. It takes a single UTC timestamp and loads organisation preferences to
 * learn each organisation's display names for the Abandoned and TemporarilySuspended statuses. It
 * then fetches candidate permits and the latest validation record per permit through PtwRepo.
 * HasExceededEndTime and CheckValidationPtwThatExceedsEndTime decide whether a permit's daily
 * window has passed, the latter measuring from its latest request, issue, approval or rejection
 * time. Overdue permits and permits whose latest extension has ended are bulk-updated by status,
 * and one history row per listed permit is inserted in a single call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NLog;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Scheduled job that moves overdue permits in organisations with auto suspension enabled to
    /// Abandoned or TemporarilySuspended, and records one history row per changed permit.
    /// </summary>
    public class PTWTemporarilySuspendingHelper : PelrivoHelper
    {
        /// <summary>
        /// Used only in the outer catch block; other progress and errors go through
        /// PelrivoHelper.LogInfo and LogError.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        /// <summary>
        /// Entry point of the job, meant to be called once per run. The order matters: preferences
        /// first, then candidate fetches, then validation records, then classification into abandon
        /// and suspend lists, then the two bulk status updates, and the history insert last. Any
        /// exception in the try block is logged and ends the run, so steps after the failing one do
        /// not happen.
        /// </summary>
        public void PTWTemporarilySuspendingExcecution()
        {
            DateTime currentDateTime;
            // The repository and the users repository below are both built from this one
            // connection string.
            var connectionString = AppConfig.Get("CONNECTION_STRING");
            var conn = new MySql.Data.MySqlClient.MySqlConnection(connectionString);
            var ptwRepo = new PtwRepo(connectionString);
            List<PermitToWorkDBO> ptwAllStatus = new List<PermitToWorkDBO>();
            List<PermitToWorkDBO> abandonPtwStatus = new List<PermitToWorkDBO>();
            List<PermitToWorkDBO> extensionPtws = new List<PermitToWorkDBO>();
            List<PermitToWorkDBO> ptwPermitsForSelfApproveOrSelfAssignCancelled = new List<PermitToWorkDBO>();
            List<PTWTertiaryStatusUpdateDTO> extensionList = new List<PTWTertiaryStatusUpdateDTO>();
            Dictionary<int, PtwValidationDBO> validationPtwRecords = new Dictionary<int, PtwValidationDBO>();
            List<int?> extentionExpiredPermits = new List<int?>();
            List<int?> abandonPtwIds = new List<int?>();
            List<int?> temporaryPtwIds = new List<int?>();
            int totalRowsUpdated = 0;
            try
            {
                PelrivoHelper.LogInfo("## Started PTW temporarily suspending cron Execution ##", null, "PTWTemporarilySuspendingExcecution");
                var sqlQueries = new List<string>();
                // One UTC instant is taken and reused for every comparison in the run, so permits
                // checked early and late are judged against the same moment.
                currentDateTime = DateTime.UtcNow;
                string currentDate = currentDateTime.ToString("yyyy-MM-dd");
                string currentTime = currentDateTime.ToString("HH:mm:ss");
                string currentDateTimeString = currentDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                // serverTime is the time of day rebuilt from the formatted string, so fractional
                // seconds are dropped; 17:30:15.6 becomes 17:30:15.
                TimeSpan serverTime = TimeSpan.Parse(currentTime);
                List<PermitToWorkDBO> temporaryPtws = new List<PermitToWorkDBO>();
                
                // get organisation where auto suspension is enabled
                PelrivoHelper.LogInfo("## Get organisation whose auto suspension is enabled ##", null, "PTWTemporarilySuspendingExcecution");
                // All preferences are kept because the loop below reads status names from every
                // organisation, while orgAutoSuspense keeps only the IDs that the repository
                // fetches are limited to.
                List<PtwOrganisationPreference> orgPreferences = ptwRepo.GetAllOrganisationPreferences();
                var orgAutoSuspense = orgPreferences
                    .Where(org => org.EnableAutoSuspend)
                    .Select(org => org.OrganisationId)
                    .ToList();
                // With no enabled organisation the method returns before any fetch or update. That
                // return skips the closing "Ended" log, which is written only when the try block
                // completes.
                if (orgAutoSuspense == null || !orgAutoSuspense.Any())
                {
                    PelrivoHelper.LogInfo("## No organisations are found with auto updates enabled. ##", null, "PTWTemporarilySuspendingExcecution");
                    return;
                }

                var userRepo = new UsersRepo(connectionString);
                // This one user ID is written as the modifier of the bulk updates and as the
                // author fields of every history row.
                var systemUserId = userRepo.GetUserIdByUserUid("SYSTEM_USER_001");

                // dictionary to store custom status names for each organization
                Dictionary<int, string> orgAutoSuspendedStatusNames = new Dictionary<int, string>();
                Dictionary<int, string> orgNotActualisedPtwStatusNames = new Dictionary<int, string>();

                // parse PTW preferences for all organizations
                foreach (var org in orgPreferences)
                {
                    // Organisations with no preference JSON get no entry in either name
                    // dictionary, so the history comments later fall back to the
                    // WorkPermitStatusDisplayName text.
                    if (!string.IsNullOrEmpty(org.PtwPreferences))
                    {
                        try
                        {
                            var preferences = JsonConvert.DeserializeObject<PtwPreferences>(org.PtwPreferences);
                            // Both dictionaries are written together inside this block, so an
                            // organisation always has a key in both or in neither. When a
                            // configured entry exists its PastTenseName is used; otherwise the
                            // enum member name is stored.
                            if (preferences?.PtwStatusNames != null)
                            {
                                var autoSuspendStatus = preferences.PtwStatusNames
                                    .FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.TemporarilySuspended);

                                string autoSuspendStatusName = autoSuspendStatus != null ? autoSuspendStatus.PastTenseName : WorkPermitStatus.TemporarilySuspended.ToString();
                                orgAutoSuspendedStatusNames[org.OrganisationId] = autoSuspendStatusName;

                                var notActualisedStatus = preferences.PtwStatusNames
                                    .FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.Abandoned);
                                string notActualisedPtwStatusName = notActualisedStatus != null ? notActualisedStatus.PastTenseName : WorkPermitStatus.Abandoned.ToString();
                                orgNotActualisedPtwStatusNames[org.OrganisationId] = notActualisedPtwStatusName;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A malformed JSON string only skips this organisation's custom names;
                            // the job keeps going and that organisation's permits use the default
                            // names.
                            PelrivoHelper.LogError($"Error parsing PTW preferences for Org ID {org.OrganisationId}: {ex.Message}", null, "PTWTemporarilySuspendingExcecution");
                            // Continue with default names if parsing fails
                        }
                    }
                }

                // fetch ptws whose end date and time exceeded and are not in final status
                PelrivoHelper.LogInfo("## Fetching the ptw whose end date and time exceeded and are not in finalStatus", null, "PTWTemporarilySuspendingExcecution");
                // Abandon candidates are fetched with the date, time and combined string of the
                // same instant, limited to the enabled organisations.
                abandonPtwStatus = ptwRepo.GetPtwExceedingEndTimeWithoutFinalStatus(currentDate, currentTime, currentDateTimeString, orgAutoSuspense);
                
                // fetch ptws whose end date and time is greater than current time.
                PelrivoHelper.LogInfo("## Fetching the ptw whose end date and time is greater than current time ##", null, "PTWTemporarilySuspendingExcecution");
                // This list feeds both the suspension loop and the extension ID list; extension
                // permits are appended to it later so their rows can be looked up by ID.
                ptwAllStatus = ptwRepo.GetPermitToWorkWithSomeStatusEndDateExceedingCurrentDate(currentDate, currentTime, currentDateTimeString, orgAutoSuspense);

                // Validation records must be loaded before the filter and loop below, since both
                // look up the latest record per permit by ID. Permits with no record are handled
                // by passing an empty PtwValidationDBO rather than null.
                validationPtwRecords = FetchPtwValidationRecords(ptwAllStatus, abandonPtwStatus, ptwRepo);
                
                PelrivoHelper.LogInfo("## Filtering abandonedStatusPtw for actual exceeded permits ##", null, "PTWTemporarilySuspendingExcecution");
                // A permit stays only when it is past its end time. For ValidationRequested and
                // Issued permits, that end is measured from the latest request or issue time. For
                // example, a permit issued at 20:00 with an 18:00 end is not overdue until 18:00
                // the next day.
                abandonPtwStatus = abandonPtwStatus.Where(permit => HasExceededEndTime(permit, currentDateTime, validationPtwRecords))
                                                   .ToList();

                PelrivoHelper.LogInfo("## Making a list of extension ptw ##", null, "PTWTemporarilySuspendingExcecution");
                // Id.Value is read directly, so every fetched permit is expected to carry an ID.
                var extensionPtwIds = ptwAllStatus.Where(x => x.PermitToWorkStatus == WorkPermitStatus.ExtRequested
                                                           || x.PermitToWorkStatus == WorkPermitStatus.ExtIssued
                                                           || x.PermitToWorkStatus == WorkPermitStatus.ExtApproved)
                                                  .Select(x => x.Id.Value)
                                                  .ToList();
                // filtered out those ptws whose extension entries has been reviewed
                PelrivoHelper.LogInfo("## Filtering out those ptw whose extension has been reviewed ##", null, "PTWTemporarilySuspendingExcecution");
                // The repository call is skipped when no permit is in an extension status, leaving
                // an empty list that the loop below and the extension pass can still append to.
                var ptwIdsReviewedExtension = extensionPtwIds.Any() ? ptwRepo.GetPtwIdWhoseExtensionIsReviewed(extensionPtwIds, currentDate) : new List<int>();

                // making a list of all ptws whose status needs to be changed
                abandonPtwIds = abandonPtwStatus.Select(ptw => ptw.Id).ToList();

                foreach (var permit in ptwAllStatus)
                {
                    // Permits whose extension has been reviewed are left to the extension pass
                    // further down, so they are not judged here by their own window.
                    if (ptwIdsReviewedExtension.Contains(permit.Id.Value)){
                        continue;
                    }

                    // ReApproved permits that carry an extension are judged by the extension
                    // pass rather than by the permit's own window.
                    if (permit.PermitToWorkStatus == WorkPermitStatus.ReApproved && permit.LatestExtensionUid != null)
                    {
                        // These permits are later appended to extensionPtws, which puts their IDs
                        // into the extension pass.
                        ptwPermitsForSelfApproveOrSelfAssignCancelled.Add(permit);
                        continue;
                    }

                    // A null IsUnInterruptedWork counts as false; uninterrupted-work permits are
                    // never suspended by this loop. Permits whose start and end times are equal
                    // match neither branch below and are also left unchanged.
                    if (!(permit.IsUnInterruptedWork ?? false))
                    {
                        // Same-day window, such as 08:00 to 17:00: the permit is overdue once the
                        // time of day passes 17:00, e.g. at 17:30.
                        if (permit.PtwStartTime < permit.PtwEndTime)
                        {
                            if (serverTime > permit.PtwEndTime)
                            {
                                if (permit.PermitToWorkStatus == WorkPermitStatus.ValidationRequested || permit.PermitToWorkStatus == WorkPermitStatus.Issued)
                                {
                                    PtwValidationDBO validationPtwRecord = validationPtwRecords.ContainsKey(permit.Id.Value) ? validationPtwRecords[permit.Id.Value] : new PtwValidationDBO();

                                    // A ValidationRequested or Issued permit is suspended only
                                    // when its latest request or issue time shows the window has
                                    // passed, and not when it is already going to Abandoned, so
                                    // one permit does not receive both status changes.
                                    if (!CheckValidationPtwThatExceedsEndTime(permit, currentDateTime, validationPtwRecord) || abandonPtwIds.Contains(permit.Id.Value))
                                    {
                                        continue;
                                    }
                                }
                                temporaryPtws.Add(permit);
                            }
                        }
                        else if (permit.PtwStartTime > permit.PtwEndTime)
                        {
                            // ValidationRequested and Issued permits with an overnight window are
                            // never suspended in this loop.
                            if (permit.PermitToWorkStatus != WorkPermitStatus.ValidationRequested && permit.PermitToWorkStatus != WorkPermitStatus.Issued)
                            {
                                // The cutoff is the end time on the day after the current date;
                                // for an 06:00 end it is tomorrow 06:00.
                                DateTime cutoffDateTime = currentDateTime.Date.AddDays(1).Add((TimeSpan)permit.PtwEndTime);
                                // 23:59:59, used as the upper bound of the evening part of an
                                // overnight window; parsing its string form below yields the same
                                // value.
                                TimeSpan cutoffTimeSpan = TimeSpan.FromHours(24).Subtract(TimeSpan.FromSeconds(1));

                                // ValidationApproved and ValidationRejected permits are judged only from
                                // the time they were approved or rejected, using the validation
                                // record.
                                if (permit.PermitToWorkStatus == WorkPermitStatus.ValidationApproved || permit.PermitToWorkStatus == WorkPermitStatus.ValidationRejected)
                                {
                                    PtwValidationDBO validationPtwRecord = validationPtwRecords.ContainsKey(permit.Id.Value) ? validationPtwRecords[permit.Id.Value] : new PtwValidationDBO();

                                    if (!CheckValidationPtwThatExceedsEndTime(permit, currentDateTime, validationPtwRecord))
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        temporaryPtws.Add(permit);
                                    }
                                }
                                else if (permit.PtwStartTime < serverTime && serverTime < TimeSpan.Parse(cutoffTimeSpan.ToString()))
                                {
                                    cutoffDateTime = currentDateTime.Date.AddDays(1).Add((TimeSpan)permit.PtwEndTime);
                                    if (currentDateTime > cutoffDateTime)
                                    {
                                        temporaryPtws.Add(permit);
                                    }
                                }
                                else if (permit.PermitToWorkStartDate != currentDateTime.Date)
                                {
                                    DateTime checkPtwEndDateTime = currentDateTime.Date.Add((TimeSpan)permit.PtwEndTime);
                                    if (currentDateTime > checkPtwEndDateTime)
                                    {
                                        temporaryPtws.Add(permit);
                                    }
                                }
                            }
                        }
                    }
                }

                // IDs are taken before the extension pass so that expired extension IDs can be
                // appended to the same list.
                temporaryPtwIds = temporaryPtws.Select(ptw => ptw.Id).ToList();

                // get permit to works whose latest extension end time is exceeded and is in extension Issued/extension Requested/extension Approved/extension review pending status state. These pemissions are temporarily suspended until they get some action.
                PelrivoHelper.LogInfo("## Fetching the ptw whose status is extension requested, issued, approved or reviewed whose end time less than current time ##", null, "PTWTemporarilySuspendingExcecution");
                // Permits in an extension status whose latest extension end has passed, limited to
                // the enabled organisations.
                extensionPtws = ptwRepo.GetExtensionApprovedPermitToWorkEndTimeExceedingCurrentTime(currentDate, currentTime, orgAutoSuspense);

                extensionPtws.AddRange(ptwPermitsForSelfApproveOrSelfAssignCancelled);
                extensionPtws.AddRange(ptwPermitsForSelfApproveOrSelfAssignCancelled);
                // Add the extended ptws to the ptwAllStatus list
                if (extensionPtws.Any())
                {
                    PelrivoHelper.LogInfo("## Adding all the extension reviewed records that has been fetched ##", null, "PTWTemporarilySuspendingExcecution");
                    // Adding these IDs makes the extension pass below fetch their extension
                    // records. Adding the permits to ptwAllStatus lets that pass find the full
                    // permit row by ID when it builds history entries.
                    ptwIdsReviewedExtension.AddRange(extensionPtws.Select(p => p.Id.Value));
                    ptwAllStatus.AddRange(extensionPtws);
                }

                // get ptw extension whose status is extension approved and whose end time is not equal to permitToWorkEndTime
                PelrivoHelper.LogInfo("## Fetching the ptw extension records whose status is extension approved whose end time is not equal to permit to work end time ##", null, "PTWTemporarilySuspendingExcecution");
                if (ptwIdsReviewedExtension.Any())
                {
                    List<PermitToWorkDBO> ptwList = new List<PermitToWorkDBO>();

                    // get ptw extension whose status is extension approved and whose end time is not equal to permitToWorkEndTime
                    extensionList = ptwRepo.GetTertiaryExtensionApprovedRecords(ptwIdsReviewedExtension);

                    // fetching ptw id that if there are extension records whose end time is less than current time
                    PelrivoHelper.LogInfo("## Fetching the ptw id if there are extension records whose end time is less than current time ##", null, "PTWTemporarilySuspendingExcecution");
                    // Only extension records with both an end date and an end time are used, and
                    // per permit only the record with the latest ModifiedOn counts. An older
                    // extension therefore cannot decide the outcome.
                    foreach (var extensionPtw in extensionList != null && extensionList.Any() ? extensionList
                                                .Where(record => record.PtwEndDate.HasValue && record.PtwEndTime.HasValue)
                                                .GroupBy(record => record.PtwId)
                                                .Select(group => group.OrderByDescending(record => record.ModifiedOn).FirstOrDefault())
                                                .ToList() : new List<PTWTertiaryStatusUpdateDTO>())
                    {
                        if (!(extensionPtw.IsUnInterruptedWork ?? false))
                        {
                            if (extensionPtw.StartTime < extensionPtw.PtwEndTime)
                            {
                                // The end instant is the extension's end date plus its end time;
                                // with an end on day D at 17:00, a run on day D at 17:05 marks the
                                // permit as expired. The filter above guarantees both values, so
                                // the Value read below does not meet a null.
                                DateTime? checkPtwEndDate = extensionPtw.PtwEndDate.HasValue ? extensionPtw.PtwEndDate.Value.Add(extensionPtw.PtwEndTime.Value) : (DateTime?)null;
                                DateTime checkPtwEndDateTime = checkPtwEndDate.Value;
                                if (currentDateTime > checkPtwEndDateTime)
                                {
                                    extentionExpiredPermits.Add(extensionPtw.PtwId);
                                    // The matching permit row is looked up in ptwAllStatus so the
                                    // history loop can read its organisation and ID.
                                    ptwList.Add(ptwAllStatus.Where(permit => permit.Id == extensionPtw.PtwId).FirstOrDefault());
                                }
                            }
                            else if (extensionPtw.StartTime > extensionPtw.PtwEndTime)
                            {
                                // Overnight extension windows use the same two cases as the main
                                // loop, but with the extension's own StartTime and StartDate.
                                DateTime cutoffDateTime = currentDateTime.Date.AddDays(1).Add((TimeSpan)extensionPtw.PtwEndTime);
                                TimeSpan cutoffTimeSpan = TimeSpan.FromHours(24).Subtract(TimeSpan.FromSeconds(1));
                                if (extensionPtw.StartTime < serverTime && serverTime < TimeSpan.Parse(cutoffTimeSpan.ToString()))
                                {
                                    cutoffDateTime = currentDateTime.Date.AddDays(1).Add((TimeSpan)extensionPtw.PtwEndTime);
                                    if (currentDateTime > cutoffDateTime)
                                    {
                                        extentionExpiredPermits.Add(extensionPtw.PtwId);
                                        ptwList.Add(ptwAllStatus.Where(permit => permit.Id == extensionPtw.PtwId).FirstOrDefault());
                                    }
                                }
                                else if (extensionPtw.StartDate != currentDateTime.Date)
                                {
                                    // When the extension started on another date, the end time on
                                    // the current date is the cutoff, e.g. 06:00 today compared
                                    // with a 07:00 run.
                                    DateTime checkPtwEndDateTime = currentDateTime.Date.Add((TimeSpan)extensionPtw.PtwEndTime);
                                    if (currentDateTime > checkPtwEndDateTime)
                                    {
                                        extentionExpiredPermits.Add(extensionPtw.PtwId);
                                        ptwList.Add(ptwAllStatus.Where(permit => permit.Id == extensionPtw.PtwId).FirstOrDefault());
                                    }
                                }
                            }
                        }
                    }
                    // Expired extension permits join the suspension list, so one bulk update and
                    // one history loop serve both sources.
                    temporaryPtwIds.AddRange(extentionExpiredPermits);
                    temporaryPtws.AddRange(ptwList);
                }
                
                

                // update ptw entries to be abandoned
                PelrivoHelper.LogInfo("## Updating PTW Id's to Abandoned status: " + JsonConvert.SerializeObject(abandonPtwIds) + " ##", null, "PTWTemporarilySuspendingExcecution");
                // Abandoned is applied before TemporarilySuspended. Each bulk update is a separate
                // call, so a failure in a later step leaves the earlier updates in place.
                if (abandonPtwIds != null && abandonPtwIds.Any())
                {
                    // The count kept here is replaced by the suspension update's count when that
                    // one runs, and whichever ran last is what is logged at the end.
                    totalRowsUpdated = ptwRepo.BulkUpdatePermitToWorkStatus(abandonPtwIds, systemUserId, WorkPermitStatus.Abandoned);
                    
                    // create ptw history entries
                    foreach (var permit in abandonPtwStatus)
                    {
                        int permitOrgId = permit.OrganisationId.Value;
                        // The presence check on one dictionary is valid for the other because both
                        // are filled together. Without custom names the text comes from
                        // WorkPermitStatusDisplayName.Abandoned.
                        string abandonedStatusName = orgAutoSuspendedStatusNames.ContainsKey(permitOrgId) ? orgNotActualisedPtwStatusNames[permitOrgId] : WorkPermitStatusDisplayName.Abandoned.ToString();
                       
                        // creating history entries
                        string historyComment = "The status has changed to " + MySql.Data.MySqlClient.MySqlHelper.EscapeString(abandonedStatusName) + " automatically.";
                        // Each row is one parenthesised value tuple: permit ID, entity type,
                        // comment, two identical UTC timestamps, the system user twice, the
                        // numeric target status, and the system user again. The repository
                        // receives these tuples joined into a single list.
                        var historyEntry = string.Format("({0},'{1}','{2}','{3}','{4}',{5},{6},{7},{8})", permit.Id, PtwEntityType.Ptw, historyComment, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), systemUserId, systemUserId, (int)WorkPermitStatus.Abandoned, systemUserId);
                        sqlQueries.Add(historyEntry);
                    }
                }

                // update ptw entries to be temporary suspended
                PelrivoHelper.LogInfo("## Updating PTW Id's to Temporarily suspended: " + JsonConvert.SerializeObject(temporaryPtwIds) + " ##", null, "PTWTemporarilySuspendingExcecution");
                if (temporaryPtwIds != null && temporaryPtwIds.Any())
                {
                    // Every ID gathered from the main loop and the extension pass is updated here
                    // in one call.
                    totalRowsUpdated = ptwRepo.BulkUpdatePermitToWorkStatus(temporaryPtwIds, systemUserId, WorkPermitStatus.TemporarilySuspended);
                    
                    // create ptw history entries
                    foreach (var permit in temporaryPtws)
                    {
                        int permitOrgId = permit.OrganisationId.Value;
                        // Uses the organisation's custom past-tense name for TemporarilySuspended
                        // when its preferences supplied one, otherwise the Temporarily_Suspended
                        // display name.
                        string autoSuspendedStatusName = orgAutoSuspendedStatusNames.ContainsKey(permitOrgId) ? orgAutoSuspendedStatusNames[permitOrgId] : WorkPermitStatusDisplayName.Temporarily_Suspended.ToString();
                    
                        // creating history entries
                        string historyComment = "The status has changed to " + MySql.Data.MySqlClient.MySqlHelper.EscapeString(autoSuspendedStatusName) + " automatically.";
                        // Same tuple layout as the abandon entries, differing only in the comment
                        // text and the numeric status.
                        var historyEntry = string.Format("({0},'{1}','{2}','{3}','{4}',{5},{6},{7},{8})", permit.Id, PtwEntityType.Ptw, historyComment, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), systemUserId, systemUserId, (int)WorkPermitStatus.TemporarilySuspended, systemUserId);
                        sqlQueries.Add(historyEntry);
                    }
                }

                // Create PTW History Entries
                PelrivoHelper.LogInfo("## Inserting records in PTW history table ##", null, "PTWTemporarilySuspendingExcecution");
                // History rows from both status changes are written in one insert after both
                // updates. If the insert fails, the status changes stay in place without their
                // history.
                if (sqlQueries != null && sqlQueries.Any())
                {
                    // Comma-joining produces the value list of a multi-row insert, e.g.
                    // "(1,...),(2,...)".
                    var query = string.Join(",", sqlQueries);
                    PelrivoHelper.LogInfo("## Insert query to be inserted in PTW history table: " + query + " ##", null, "PTWTemporarilySuspendingExcecution");
                    var rowsUpdated = ptwRepo.BulkPtwHistoryInsertionForPtw(query);
                    PelrivoHelper.LogInfo($"## Number of rows inserted in PTW history for auto close execution: {rowsUpdated} ##", null, "PTWTemporarilySuspendingExcecution");
                }

                PelrivoHelper.LogInfo($"## Total updated rows: {totalRowsUpdated} ##", null, "PTWTemporarilySuspendingExcecution");
            }
            catch (Exception ex)
            {
                _logger.Error("Could not process temporary suspended change execution");
                // The full exception goes to PelrivoHelper; returning here also skips the closing
                // "Ended" log line.
                PelrivoHelper.LogError(ex, null, "PTWTemporarilySuspendingExcecution");
                return;
            }
            PelrivoHelper.LogInfo("## Ended temporary suspended change execution ##", null, "PTWTemporarilySuspendingExcecution");
        }

        /// <summary>
        /// Decides whether an abandon candidate is past its window at currentDateTime.
        /// Uninterrupted-work permits and permits with equal start and end times return false.
        /// ValidationRequested and Issued permits are handed to
        /// CheckValidationPtwThatExceedsEndTime; any other status is compared against the time of
        /// day or the overnight cutoff.
        /// </summary>
        public bool HasExceededEndTime(PermitToWorkDBO permit, DateTime currentDateTime, Dictionary<int, PtwValidationDBO> validationRecords)
        {
            if(permit.IsUnInterruptedWork ?? false)
            {
                return false;
            }

            var serverTime = currentDateTime.TimeOfDay;
            var serverDate = currentDateTime.Date;

            // when the ptw end time is greater than the start time and the current time is not greater than the ptw end time return false.
            if (permit.PtwStartTime < permit.PtwEndTime)
            {
                // ValidationRequested and Issued permits are judged from their latest request or
                // issue time, not from the current day.
                if (permit.PermitToWorkStatus == WorkPermitStatus.ValidationRequested || permit.PermitToWorkStatus == WorkPermitStatus.Issued)
                {
                    // The lookup falls back to an empty record, so a permit with no fetched
                    // validation row is still passed to the reference-time check.
                    PtwValidationDBO validationPtwRecord = validationRecords.ContainsKey(permit.Id.Value) ? validationRecords[permit.Id.Value] : new PtwValidationDBO();
                    return CheckValidationPtwThatExceedsEndTime(permit, currentDateTime, validationPtwRecord);
                }

                // This null check is reached only for statuses other than ValidationRequested and
                // Issued.
                if (permit.PtwEndTime == null)
                {
                    return false;
                }

                // Same-day case: with an 08:00 to 17:00 window, 17:30 returns true and 16:59
                // returns false.
                return serverTime > permit.PtwEndTime;
            }
            
            // when the start time is greater than the end time
            else if (permit.PtwStartTime > permit.PtwEndTime)
            {
                // 23:59:59; a run in the last second of the day falls outside the evening case
                // below.
                var nextDayTime = TimeSpan.FromHours(24).Subtract(TimeSpan.FromSeconds(1));

                if (permit.PermitToWorkStatus == WorkPermitStatus.ValidationRequested || permit.PermitToWorkStatus == WorkPermitStatus.Issued)
                {
                    PtwValidationDBO validationPtwRecord = validationRecords.ContainsKey(permit.Id.Value) ? validationRecords[permit.Id.Value] : new PtwValidationDBO();
                    return CheckValidationPtwThatExceedsEndTime(permit, currentDateTime, validationPtwRecord);
                }
                else if (permit.PtwStartTime < serverTime && serverTime < nextDayTime)
                {
                    // The cutoff lies on the next day while currentDateTime is still on
                    // serverDate, so this returns false during the evening part of an open
                    // overnight window, e.g. at 23:00 in a 22:00 to 06:00 window.
                    var cutoffDateTime = serverDate.AddDays(1).Add((TimeSpan)permit.PtwEndTime);
                    return currentDateTime > cutoffDateTime;
                }

                // On the morning side, a permit that started on an earlier date is overdue once
                // today's end has passed: 07:00 against an 06:00 end returns true. One that
                // started today falls through to false.
                if (permit.PermitToWorkStartDate != serverDate)
                {
                    var cutoffDateTime = serverDate.Add((TimeSpan)permit.PtwEndTime);
                    return currentDateTime > cutoffDateTime;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects the IDs of permits whose checks depend on validation timestamps and returns the
        /// latest validation record per permit. The main list contributes four statuses and the
        /// abandon list contributes two, and an ID may appear in both.
        /// </summary>
        public Dictionary<int, PtwValidationDBO> FetchPtwValidationRecords(List<PermitToWorkDBO> ptwAllStatus, List<PermitToWorkDBO> abandonPtwStatus, PtwRepo ptwRepo)
        {
            var validationIds = new List<int>();
            validationIds.AddRange(ptwAllStatus.Where(p => p.PermitToWorkStatus == WorkPermitStatus.ValidationApproved
                             || p.PermitToWorkStatus == WorkPermitStatus.ValidationRejected
                             || p.PermitToWorkStatus == WorkPermitStatus.Issued
                             || p.PermitToWorkStatus == WorkPermitStatus.ValidationRequested)
        .Select(p => p.Id.Value));


        validationIds.AddRange(abandonPtwStatus.Where(p => p.PermitToWorkStatus == WorkPermitStatus.ValidationRequested || 
                                                        p.PermitToWorkStatus == WorkPermitStatus.Issued)
        .Select(p => p.Id.Value));

            // No repository call is made when no permit needs validation data.
            if (!validationIds.Any()) // Early return if no validationIds  
            {
                return new Dictionary<int, PtwValidationDBO>();
            }

            // Grouping by PtwId and keeping the newest CreatedOn per group leaves one record per
            // permit. That also stops ToDictionary from meeting a duplicate key when the same ID
            // was collected twice.
            var fetchedValidationsData = ptwRepo.FetchPtwValidationByPtwIds(validationIds).GroupBy(v => v.PtwId).Select(g => g.OrderByDescending(v => v.CreatedOn).First());
            return fetchedValidationsData.ToDictionary(v => v.PtwId, v => v);
        }


        /// <summary>
        /// Measures a permit's end from a reference time chosen by its status instead of from the
        /// current day. A null record, a status outside the four handled ones, or a missing
        /// reference time returns false.
        /// </summary>
        public bool CheckValidationPtwThatExceedsEndTime(PermitToWorkDBO permit, DateTime currentDateTime, PtwValidationDBO validationRecords)
        {
            if (validationRecords == null)
            {
                return false;
            }

            DateTime? refDateTime = null;

            switch (permit.PermitToWorkStatus)
            {
                case WorkPermitStatus.ValidationRequested:
                    refDateTime = validationRecords.RequestedOn;
                    break;
                case WorkPermitStatus.Issued:
                    refDateTime = validationRecords.IssuedOn;
                    break;
                case WorkPermitStatus.ValidationRejected:
                    refDateTime = validationRecords.RejectedOn;
                    break;
                case WorkPermitStatus.ValidationApproved:
                    refDateTime = validationRecords.ApprovedOn;
                    break;
            }

            if (!refDateTime.HasValue) return false;

            var refDateTimeTimeOfDay = refDateTime.Value.TimeOfDay;
            var currentDateTimeTimeOfDay = currentDateTime.TimeOfDay;

            // When the reference time is today and at or before the end time, the permit is
            // overdue once today's time passes the end: issued at 10:00 with an 18:00 end, a run
            // at 18:30 returns true. A reference time later than the end, such as 20:00, returns
            // false for the rest of that day.
            if (currentDateTime.Date == refDateTime.Value.Date)
            {
                if (refDateTimeTimeOfDay <= permit.PtwEndTime)
                {
                    return currentDateTimeTimeOfDay > permit.PtwEndTime;
                }
                else
                {
                    if (refDateTimeTimeOfDay > permit.PtwEndTime)
                    {
                        return false;
                    }
                }
            }

            // Otherwise the end time on the day after the reference date is the cutoff. Issued at
            // 20:00 with an 18:00 end, the permit becomes overdue after 18:00 the next day; issued
            // at 10:00 the previous day, a run at 09:00 today returns false until today's 18:00
            // passes.
            var checkNextDayPtwStartDateTime = refDateTime.Value.Date.AddDays(1).Add((TimeSpan)permit.PtwEndTime);

            return currentDateTime > checkNextDayPtwStartDateTime;

        }
    }
}

/*
 * Finds permits to work whose end time has passed in organisations that have auto close enabled
 * and are not on the WorkPermitV2 list. It sets those permits to Closed or Abandoned in two bulk
 * updates, then writes one history row per changed permit in a single bulk insert. Organisations
 * with no closable status list have all their overdue permits closed; for the others, each
 * permit's current status decides whether it is closed, abandoned or left alone. Organisation
 * preferences are read once and reused both to pick organisations and to find each organisation's
 * own past-tense name for the new status, which goes into the history comment. Every step runs
 * inside one try block, and an exception is logged and ends the run.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
    // Summary:
    // Auto close helper exe will fetch PTW of those organizations whose organization id is enabled for
    // feature - enable auto close = 1 in organization ptw preference table and end time is less than current date time.
    // Once we get all the list of PTW we fetch end state data from status policy table based on current type and status
    // and filter the PTW with status which doesn't exist in end state for status field, so that we can update the status to close for those PTW's.
    public class PTWAutoCloseHelper : PelrivoHelper
    {
        /// <summary>
        /// Auto-closes legacy permits whose end time has passed. Permits in a closable status
        /// become Closed, and the rest become Abandoned. Organisations using WorkPermitV2 are left
        /// out.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public void PTWAutoCloseExecution()
        {
            string connectionString = AppConfig.Get("CONNECTION_STRING");
            MySqlConnection connection = new MySqlConnection(connectionString);

            try
            {
                LogInfo("## Started PTW auto close cron Execution ##");
                PtwRepo ptwRepo = new PtwRepo(connectionString);

                // Get all organisation preferences in bulk at once
                List<PtwOrganisationPreference> allOrgPreferences = ptwRepo.GetAllOrganisationPreferences();

                // Get organisations with WorkPermitV2 preference enabled
                var workPermitV2OrgIds = WorkPermitV2AutoCloseHelper.GetWorkPermitV2EnabledOrgIds(connectionString);

                // Extract organization IDs for orgs that have auto close enabled and are NOT in WorkPermitV2 list
                List<int> orgIds = allOrgPreferences
                    .Where(org => org.EnableAutoClose && !workPermitV2OrgIds.Contains(org.OrganisationId))
                    .Select(org => org.OrganisationId)
                    .ToList();

                // Reached when no preference has EnableAutoClose set or every such organisation is
                // on the WorkPermitV2 list; in that case nothing is fetched or updated.
                if (orgIds == null || !orgIds.Any()) 
                {
                    LogInfo("## No organisations are found with legacy PTW auto close enabled. ##");
                    return;
                }

                // Get closable statuses for organizations in bulk
                var organisationClosableStatuses = ptwRepo.GetClosableStatusForOrganisations();

                // Filter to only the organizations with auto close enabled
                var closableStatusesByOrg = organisationClosableStatuses
                    .Where(kvp => orgIds.Contains(kvp.Key))
                    .ToDictionary(
                        kvp => kvp.Key,
                        kvp => kvp.Value
                    );

                // For organizations without any closable statuses, we'll use a different approach
                List<int> orgsWithoutClosableStatuses = orgIds.Except(closableStatusesByOrg.Keys).ToList();

                // Track status updates needed
                List<string> statusOrCloseBatches = new List<string>();
                // A single UTC timestamp in year-month-day and 24-hour form is the cut-off for
                // every end-time query in this run, so all organisations are compared against the
                // same moment.
                string currentDateTimeString = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

                // Get PTWs that need to be updated in bulk
                List<PermitToWorkDBO> ptwsToClose = new List<PermitToWorkDBO>();
                List<PermitToWorkDBO> ptwsToAbandon = new List<PermitToWorkDBO>();

                // Fetch all PTWs for organizations without closable statuses
                if (orgsWithoutClosableStatuses.Any())
                {
                    LogInfo("## Fetching Permit to work for organizations without closable status ##");
                    var ptwsWithoutClosableStatus = ptwRepo.GetPermitToWorkExceedingEndTimeWithoutClosableStatus(currentDateTimeString, orgsWithoutClosableStatuses);
                    // For organisations without their own closable list, every overdue permit
                    // returned goes to the close list and none is abandoned.
                    ptwsToClose.AddRange(ptwsWithoutClosableStatus);
                }

                // Fetch all PTWs for organizations with closable statuses
                if (closableStatusesByOrg.Any())
                {
                    LogInfo("## Fetching Permit to Work for organizations with defined closable statuses in a loop ##");

                    // Each organisation that has a closable list gets its own split of statuses
                    // and its own queries.
                    foreach (var orgStatusPair in closableStatusesByOrg)
                    {
                        int organisationId = orgStatusPair.Key;
                        List<int> closableStatusList = orgStatusPair.Value;

                        // Status that are not closable are : 
                        // Closed = 6; Abandoned = 22; Cancelled = 7; PendingClosure = 19;
                        // TemporarilySuspended = 16; Rejected = 5; ExtRejected = 13; ValidationRejected = 15;
                        List<int> finalClosableStatusList = closableStatusList.Union(new List<int>() { (int)WorkPermitStatus.Closed, (int)WorkPermitStatus.Abandoned, (int)WorkPermitStatus.Cancelled, (int)WorkPermitStatus.PendingClosure, (int)WorkPermitStatus.TemporarilySuspended, (int)WorkPermitStatus.Rejected, (int)WorkPermitStatus.ExtRejected, (int)WorkPermitStatus.ValidationRejected }).ToList();

                        // Every enum status outside the union becomes abandonable, and Union drops
                        // duplicates. For example, if an organisation's closable list holds one
                        // status S, permits in S are closed, permits in any of the eight statuses
                        // named above are untouched, and permits in every other status are
                        // abandoned.
                        List<int> nonClosableList = Enum.GetValues(typeof(WorkPermitStatus)).Cast<WorkPermitStatus>()
                        .Select(s => (int)s)
                        .Where(s => !finalClosableStatusList.Contains(s))
                        .ToList();

                        if (closableStatusList != null && closableStatusList.Any())
                        {
                            LogInfo($"## Fetching Permit to Work for Organisation ID: {organisationId} with closable statuses ##");
                            // Fetches only this organisation's permits past the cut-off whose
                            // status is in its configured closable list, and queues them for
                            // Closed.
                            var ptwsWithClosableStatus = ptwRepo.GetPermitToWorkExceedingEndTime(currentDateTimeString, organisationId, closableStatusList);
                            ptwsToClose.AddRange(ptwsWithClosableStatus);
                        }

                        if (nonClosableList != null && nonClosableList.Any())
                        {
                            LogInfo($"## Fetching Permit to Work for Organisation ID: {organisationId} with nonclosable statuses ##");
                            // A second query picks permits in the remaining statuses, so each
                            // organisation with a closable list costs up to two queries.
                            var ptwsWithNonClosableStatus = ptwRepo.GetPermitToWorkExceedingEndTime(currentDateTimeString, organisationId, nonClosableList);
                            ptwsToAbandon.AddRange(ptwsWithNonClosableStatus);
                        }
                    }
                }

                // Get system user ID once
                UsersRepo usersRepo = new UsersRepo(connectionString);
                // The system user's id is looked up once and written as the updater on every
                // status change and history row.
                int updatedByUserId = usersRepo.GetUserIdByUserUid("SYSTEM_USER_001");

                // Logs an explicit zero row count before leaving, so every run that gets this far
                // reports a row total.
                if (!ptwsToClose.Any() && !ptwsToAbandon.Any())
                {
                    LogInfo("## No permit to work found ##");
                    LogInfo("## Number of rows affected for auto close execution: 0 ##");
                    return;
                }

                // Process the PTW updates
                List<int?> ptwIdsToClose = ptwsToClose.Select(ptw => ptw.Id).ToList();
                List<int?> ptwIdsToAbandon = ptwsToAbandon.Select(ptw => ptw.Id).ToList();

                // Cache for closed status display names per organization
                Dictionary<int, string> closedStatusDisplayNames = new Dictionary<int, string>();
                // Per-organisation display names for the two new statuses. An organisation gets an
                // entry only when its preferences JSON parses and holds a status-name list;
                // otherwise the lookups below fall back to the enum name.
                Dictionary<int, string> abandonedStatusDisplayNames = new Dictionary<int, string>();

                // Pre-fetch custom status names for all organizations
                foreach (var org in allOrgPreferences)
                {
                    // Walks every organisation's preferences, not only those being processed, and
                    // skips a null or empty string without adding an entry.
                    if (!string.IsNullOrEmpty(org.PtwPreferences))
                    {
                        // A parse failure is logged for that organisation only and the loop goes
                        // on, leaving that organisation on the default names.
                        try
                        {
                            var preferences = JsonConvert.DeserializeObject<PtwPreferences>(org.PtwPreferences);
                            if (preferences?.PtwStatusNames != null)
                            {
                                // For Closed status
                                var completedStatus = preferences.PtwStatusNames.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.Closed);
                                // With no custom entry for Closed, the Closed value is cast to
                                // WorkPermitStatusDisplayName and the member name for that number
                                // is used; otherwise the custom PastTenseName is taken.
                                string completedStatusName = completedStatus == null
                                    ? ((WorkPermitStatusDisplayName)WorkPermitStatus.Closed).ToString()
                                    : completedStatus.PastTenseName;
                                closedStatusDisplayNames[org.OrganisationId] = completedStatusName;

                                // For Abandoned status
                                var abandonedStatus = preferences.PtwStatusNames.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.Abandoned);
                                string abandonedStatusName = abandonedStatus == null
                                    ? ((WorkPermitStatusDisplayName)WorkPermitStatus.Abandoned).ToString()
                                    : abandonedStatus.PastTenseName;
                                abandonedStatusDisplayNames[org.OrganisationId] = abandonedStatusName;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogError($"Error parsing PTW preferences for Org ID {org.OrganisationId}: {ex.Message}");
                        }
                    }
                }

                // Sums the rows reported by both bulk updates, so abandoned permits are counted
                // along with closed ones.
                int totalStatusClosedCount = 0;
                // Bulk update PTW statuses

                LogInfo("## Updating PTW Id's to closed: " + JsonConvert.SerializeObject(ptwIdsToClose) + " ##");
                if (ptwIdsToClose.Any())
                {
                    // The closed and abandoned updates are two separate calls, each given its full
                    // id list, and both run before any history row is built.
                    totalStatusClosedCount += ptwRepo.BulkUpdatePermitToWorkStatus(ptwIdsToClose, updatedByUserId, WorkPermitStatus.Closed);
                }

                LogInfo("## Updating PTW Id's to abandoned: " + JsonConvert.SerializeObject(ptwIdsToAbandon) + " ##");
                if (ptwIdsToAbandon.Any())
                {
                    totalStatusClosedCount += ptwRepo.BulkUpdatePermitToWorkStatus(ptwIdsToAbandon, updatedByUserId, WorkPermitStatus.Abandoned);
                }

                LogInfo($"## Number of rows affected for auto close execution: {totalStatusClosedCount} ##");

                // Prepare history records
                LogInfo("## Bulk Inserting PTW history with Id's: " + JsonConvert.SerializeObject(ptwIdsToClose) + " ##");
                foreach (var ptw in ptwsToClose)
                {
                    int organisationId = ptw.OrganisationId.Value;
                    // Uses the cached name for the permit's organisation and falls back to the
                    // enum display name when that organisation has no entry.
                    string statusDisplayName = closedStatusDisplayNames.ContainsKey(organisationId)
                        ? closedStatusDisplayNames[organisationId]
                        : ((WorkPermitStatusDisplayName)WorkPermitStatus.Closed).ToString();

                    // With a custom past-tense name such as Completed, the comment reads "The
                    // status has changed to Completed automatically."
                    string commentValue = "The status has changed to " + statusDisplayName + " automatically.";

                    // Builds one parenthesised tuple of nine values: permit id, entity type, the
                    // escaped comment, the current UTC time twice, the system user id twice, the
                    // new status number and the system user id again. Only the comment, which can
                    // hold organisation-defined text, goes through MySqlHelper.EscapeString before
                    // it is placed inside quotes.
                    string valueString = string.Format("({0},'{1}','{2}','{3}','{4}',{5},{6},{7},{8})",
                        ptw.Id,
                        PtwEntityType.Ptw,
                        MySqlHelper.EscapeString(commentValue),
                        DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                        DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                        updatedByUserId,
                        updatedByUserId,
                        (int)WorkPermitStatus.Closed,
                        updatedByUserId);

                    statusOrCloseBatches.Add(valueString);
                }

                LogInfo("## Bulk Inserting PTW history with Id's: " + JsonConvert.SerializeObject(ptwIdsToAbandon) + " ##");
                foreach (var ptw in ptwsToAbandon)
                {
                    int organisationId = ptw.OrganisationId.Value;
                    string statusDisplayName = abandonedStatusDisplayNames.ContainsKey(organisationId)
                        ? abandonedStatusDisplayNames[organisationId]
                        : ((WorkPermitStatusDisplayName)WorkPermitStatus.Abandoned).ToString();

                    string commentValue = "The status has changed to " + statusDisplayName + " automatically.";
                    // Same nine-value layout as the closed rows, with Abandoned as the status
                    // number and the abandoned display name in the comment.
                    string valueString = string.Format("({0},'{1}','{2}','{3}','{4}',{5},{6},{7},{8})",
                        ptw.Id,
                        PtwEntityType.Ptw,
                        MySqlHelper.EscapeString(commentValue),
                        DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                        DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                        updatedByUserId,
                        updatedByUserId,
                        (int)WorkPermitStatus.Abandoned,
                        updatedByUserId);

                    statusOrCloseBatches.Add(valueString);
                }

                // Bulk insert history records
                LogInfo("## Inserting records in PTW history table ##");
                // Reaching this point means at least one permit list was non-empty, since the
                // empty case returned earlier, so this branch runs whenever execution gets here.
                if (statusOrCloseBatches != null && statusOrCloseBatches.Any())
                {
                    // The variable holds the tuples joined by commas, so two permits give
                    // "(...),(...)", and the repository inserts them all in one call.
                    string columnNames = string.Join(",", statusOrCloseBatches);
                    LogInfo("## Insert query to be inserted in PTW history table: " + columnNames + " ##");
                    int historyRowsAffected = ptwRepo.BulkPtwHistoryInsertionForPtw(columnNames);
                    LogInfo($"## Number of rows inserted in PTW history for auto close execution: {historyRowsAffected} ##");
                }
            }
            catch (Exception ex)
            {
                // Logs a fixed message to the class logger and then the exception through LogError
                // before leaving.
                _logger.Error($"Could not process auto status close execution");
                LogError(ex);
                return;
            }

            // Written only when a run reaches the end; both early returns and the catch skip it.
            LogInfo("## Ended auto status close execution ##");
        }
    }
}

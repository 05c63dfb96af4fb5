/*
 * Supports the work permit list, its export, auto-closing and timer events. Static helpers turn
 * list-page check values into export text for next status, dates and project, and split
 * comma-separated column filters. Two more helpers read permit data: one collects user ids from
 * module-association checks and table cells in the checks JSON, and one attaches associated module
 * records to list items in a single batched lookup. AutoCloseWorkPermitV2Async writes an audit
 * record, then updates the permit row, action checks and transition history in one MySQL
 * transaction. The timer-event overloads reduce either permit shape to plain fields and hand them
 * to one core method that builds the payload and queues it in the background.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using IncidentReporter.API.Models;
using IncidentReporter.API.Helpers;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitV2Bll : BaseBLL
    {
        /// <summary>
        /// Takes the first non-blank value from the "Next Status" check, then the "Next action:"
        /// check, then NextStatus. It splits that value on '/' and joins the trimmed parts with "
        /// or ", so "Approve / Reject" becomes "Approve or Reject" and "Approve//" becomes
        /// "Approve". Returns null when all three sources are blank.
        /// </summary>
        private static string GetNextStatusForExport(WorkPermitV2ResponseDto item)
        {
            // The array order sets the priority: a list-page check value wins over the permit's
            // own NextStatus field.
            var nextStatus = new[]
            {
                ListPageChecksHelper.GetValue((object)item.ListPageChecks, "Next Status"),
                ListPageChecksHelper.GetValue((object)item.ListPageChecks, "Next action:"),
                item.NextStatus
            }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

            if (nextStatus == null)
            {
                return null;
            }

            // Empty parts left by leading, trailing or doubled slashes are dropped, so they never
            // produce a dangling " or ".
            return string.Join(" or ", nextStatus
                .Split('/')
                .Select(status => status.Trim())
                .Where(status => !string.IsNullOrEmpty(status)));
        }

        /// <summary>
        /// Returns the labelled check value as a dd-MMM-yyyy string in invariant culture, with an
        /// English month abbreviation. A blank check falls back to fallbackDate. A value that
        /// cannot be parsed as a date is returned unchanged, so the export shows the raw text
        /// rather than failing.
        /// </summary>
        private static string GetPermitDateForExport(WorkPermitV2ResponseDto item, string listPageCheckLabel, DateTime fallbackDate)
        {
            var stageDate = ListPageChecksHelper.GetValue(item.ListPageChecks, listPageCheckLabel);
            if (string.IsNullOrWhiteSpace(stageDate))
            {
                return fallbackDate.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }

            DateTime parsedDate;
            return DateTime.TryParse(
                stageDate,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out parsedDate)
                    ? parsedDate.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture)
                    : stageDate;
        }

        /// <summary>
        /// Prefers the names of records associated through the "Projects" module. It uses the
        /// "Project" list-page check only when no such association yields a non-blank value.
        /// </summary>
        private static string GetProjectForExport(WorkPermitV2ResponseDto item)
        {
            var associatedModuleValue = ListPageChecksHelper.GetAssociatedRecordNames(
                item.AssociatedModules,
                "Projects");

            return !string.IsNullOrWhiteSpace(associatedModuleValue)
                ? associatedModuleValue
                : ListPageChecksHelper.GetValue(item.ListPageChecks, "Project");
        }

        /// <summary>
        /// Splits a comma-separated column list and trims each entry, dropping empty ones: " a, ,b
        /// " gives ["a", "b"]. Null or blank input gives an empty list rather than null, so callers
        /// can test Count directly.
        /// </summary>
        private static List<string> ParseColumnFilter(string column)
        {
            if (string.IsNullOrWhiteSpace(column))
            {
                return new List<string>();
            }

            return column
                .Split(',')
                .Select(c => c.Trim())
                .Where(c => !string.IsNullOrEmpty(c))
                .ToList();
        }

        /// <summary>
        /// Builds a map from user id to display name for every positive integer id found in
        /// module-association fields of the checks JSON. The ids come from plain checks whose Type
        /// is "module-association" and from table rows whose column is typed "module-association".
        /// All ids are resolved in one UsersRepo call. Blank JSON, JSON that fails to parse, or
        /// JSON with no such ids gives an empty map without querying the database.
        /// </summary>
        private Dictionary<int, string> GetModuleAssociationUserMap(string checksJson)
        {
            var result = new Dictionary<int, string>();
            if (string.IsNullOrWhiteSpace(checksJson))
            {
                return result;
            }

            // A HashSet so an id referenced by several checks or rows is looked up only once.
            var rootIds = new HashSet<int>();

            try
            {
                var root = JObject.Parse(checksJson);
                // A missing or non-array "Sections" is treated as an empty array, so nothing is
                // collected from it.
                foreach (var section in root["Sections"] as JArray ?? new JArray())
                {
                    var checks = section["Checks"] as JArray;
                    if (checks != null)
                    {
                        foreach (var check in checks)
                        {
                            var checkType = check["Type"]?.ToString();
                            // The type match ignores case, so "Module-Association" also counts.
                            if (!string.Equals(checkType, "module-association", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            int id;
                            // Only values that parse as integers greater than zero are kept;
                            // empty, text or zero values are skipped.
                            if (int.TryParse(check["Value"]?.ToString(), out id) && id > 0)
                            {
                                rootIds.Add(id);
                            }
                        }
                    }

                    // Tables are read only when both the rows and the column configuration are
                    // present.
                    var rows = section["TableConfig"]?["Rows"] as JArray;
                    var columnItems = section["TableConfig"]?["CheckConfiguration"]?["columnsItems"] as JArray;
                    if (rows != null && columnItems != null)
                    {
                        var associationColumnKeys = new List<string>();
                        for (var columnIndex = 0; columnIndex < columnItems.Count; columnIndex++)
                        {
                            var columnType = columnItems[columnIndex]["type"]?.ToString();
                            if (!string.Equals(columnType, "module-association", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // Row cells are keyed by 1-based column position, so the column at
                            // index 2 is read from "check_3" in each row.
                            associationColumnKeys.Add("check_" + (columnIndex + 1));
                        }

                        foreach (var row in rows)
                        {
                            foreach (var key in associationColumnKeys)
                            {
                                int id;
                                if (int.TryParse(row[key]?.ToString(), out id) && id > 0)
                                {
                                    rootIds.Add(id);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception while reading the JSON returns the map, which is still empty at
                // this point, so ids already gathered are discarded.
                return result;
            }

            // Skips the repository call entirely when no ids were found.
            if (!rootIds.Any())
            {
                return result;
            }

            var usersRepo = new UsersRepo(_connectionString);
            var users = usersRepo.GetUserNamesByIds(rootIds);

            foreach (var user in users)
            {
                // Users without an id or with a blank display name are left out, so callers must
                // handle ids missing from the map.
                if (user.Id.HasValue && !string.IsNullOrWhiteSpace(user.DisplayName))
                {
                    // Assignment by indexer rather than Add, so a user returned twice overwrites
                    // instead of throwing.
                    result[user.Id.Value] = user.DisplayName;
                }
            }

            return result;
        }

        /// <summary>
        /// Fetches associations for all given permits in one helper call keyed by record id, then
        /// sets AssociatedModules on each permit. A permit with no entry gets an empty list, so
        /// after a call with a non-empty list no item is left with a null collection. A null or
        /// empty list returns without any lookup.
        /// </summary>
        private async Task AttachAssociatedModulesToWorkPermitListAsync(
            int orgId,
            int moduleId,
            List<WorkPermitV2ResponseDto> workPermits)
        {
            if (workPermits == null || !workPermits.Any())
            {
                return;
            }

            var recordIds = workPermits.Select(wp => wp.Id).ToList();
            var associationsMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                _connectionString,
                orgId,
                moduleId,
                recordIds,
                true)
                .ConfigureAwait(false);

            foreach (var workPermit in workPermits)
            {
                List<AssociatedModuleRecordDto> associatedRecords;
                if (associationsMap.TryGetValue(workPermit.Id, out associatedRecords))
                {
                    workPermit.AssociatedModules = associatedRecords;
                }
                else
                {
                    workPermit.AssociatedModules = new List<AssociatedModuleRecordDto>();
                }
            }
        }

        /// <summary>
        /// Moves a permit into the given closed state and returns true only after the transaction
        /// commits. Missing arguments, a non-positive state type id or a blank state name return
        /// false straight away. Any exception is logged and returns false after rolling back
        /// whatever transaction was started.
        /// </summary>
        public async Task<bool> AutoCloseWorkPermitV2Async(
            int orgId,
            WorkPermitV2Dbo workPermit,
            int closedStateTypeId,
            string closedStateName,
            string comments,
            string trigger = null)
        {
            if (workPermit == null || closedStateTypeId <= 0 || string.IsNullOrWhiteSpace(closedStateName))
            {
                return false;
            }

            // A permit already in the target state type is left untouched. This stops a repeat
            // call from adding a second identical history entry.
            if (workPermit.WorkPermitStateTypeId == closedStateTypeId)
            {
                return false;
            }

            MySqlTransaction transaction = null;
            try
            {
                var moduleRepo = new TaltetorRepo(_conn);
                var moduleId = moduleRepo.GetMimetoModuleIdByModuleName("Work Permit V2");
                var categoryId = _workPermitV2Repo.GetPrimaryCategoryIdByWorkPermitId(workPermit.Id);
                var oldChecks = await _workPermitV2Repo.GetWorkPermitV2ChecksAsync(workPermit.Id).ConfigureAwait(false);
                var oldState = workPermit.WorkPermitState;
                var currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;
                // A blank trigger is recorded as "AutoClose" in the audit, history and action
                // entries alike.
                var transitionTrigger = string.IsNullOrWhiteSpace(trigger) ? "AutoClose" : trigger;

                var usersRepo = new UsersRepo(_connectionString);
                var transitionUserAuditLog = await usersRepo.GetUserDetailsAsync(currentUserId, orgId).ConfigureAwait(false);
                // When no user details are found for the current user id, the transition is
                // attributed to "System User".
                var transitionUserName = transitionUserAuditLog?.DisplayName ?? "System User";
                var transitionMimetoRoleIdsAudit = usersRepo.GetUserMimetoRoleByUserIdOrgId(currentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();
                // Only the first MIMETO role is recorded. A user with several roles is audited under
                // whichever one the repository returns first.
                int? transitionMimetoRoleIdAudit = transitionMimetoRoleIdsAudit.Count > 0
                    ? transitionMimetoRoleIdsAudit.First()
                    : (int?)null;

                var transitionRecordAudit = new AuditLogTransitionHistoryDbo
                {
                    StateName = closedStateName,
                    WorkflowStateId = null,
                    StateTypeId = closedStateTypeId,
                    Trigger = transitionTrigger,
                    UserId = currentUserId,
                    UserName = transitionUserName,
                    UserMimetoRoleId = transitionMimetoRoleIdAudit,
                    TransitionedAt = utcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo
                };

                // The same date-stripped checks go into both the old and new audit values, so the
                // audit difference is the state name alone. This is null when the permit has no
                // checks row.
                var permitValueToStore = oldChecks?.Checks != null
                    ? DateConversionHelper.StripTimeFromDateChecks(JsonConvert.DeserializeObject<JToken>(oldChecks.Checks))
                    : null;

                var auditLogRecord = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = workPermit.Id,
                    OrganisationId = orgId,
                    OldValue = new AuditLogWorkPermitV2Dbo
                    {
                        Checks = permitValueToStore,
                        State = oldState
                    },
                    NewValue = new AuditLogWorkPermitV2Dbo
                    {
                        Checks = permitValueToStore,
                        State = closedStateName
                    },
                    CreatedBy = currentUserId,
                    CreatedByName = transitionUserName,
                    CreatedOn = utcNow,
                    TransitionHistoryData = transitionRecordAudit
                };

                var auditLogRepo = new AuditLogHistoryRepo(_conn);
                // The audit record is inserted before the transaction below is opened, so the
                // rollback paths do not remove it.
                await auditLogRepo.InsertAuditLogRecordAsync(auditLogRecord).ConfigureAwait(false);

                var historyJson = await _workPermitV2Repo.GetWorkPermitTransitionHistoryAsync(workPermit.Id).ConfigureAwait(false);
                // The entry is appended to the stored history JSON, and the result is written back
                // in the transaction together with the permit update.
                var updatedTransitionHistory = AppendTransitionHistoryEntry(
                    historyJson,
                    new TransitionHistoryEntryDbo
                    {
                        StateName = closedStateName,
                        WorkflowStateId = null,
                        StateTypeId = closedStateTypeId,
                        Trigger = transitionTrigger,
                        UserId = currentUserId,
                        UserName = transitionUserName,
                        UserMimetoRoleId = transitionMimetoRoleIdAudit,
                        Comments = comments,
                        TransitionedAt = utcNow,
                        CreatedByPicture = transitionUserAuditLog?.Photo
                    });

                // The closing action is appended to the permit's existing action checks, with no
                // dynamic actor.
                var actionChecksJson = ActionChecksHelper.AppendAction(
                    oldChecks?.ActionChecks,
                    null,
                    null,
                    new ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = transitionUserName,
                        StateName = closedStateName,
                        DynamicActor = null,
                        TimestampUtc = utcNow,
                        Trigger = transitionTrigger,
                        Comments = comments,
                        ActedOn = utcNow
                    });

                // Copies the permit's identifying and date fields unchanged. Only the state name,
                // state type, ModifiedOn and ModifiedBy take new values.
                var dbWorkPermit = new WorkPermitV2Dbo
                {
                    Id = workPermit.Id,
                    Uid = workPermit.Uid,
                    OrganisationId = workPermit.OrganisationId,
                    SiteId = workPermit.SiteId,
                    DueDate = workPermit.DueDate,
                    StartDate = workPermit.StartDate,
                    EndDate = workPermit.EndDate,
                    WorkPermitState = closedStateName,
                    WorkPermitStateTypeId = closedStateTypeId,
                    CreatedOn = workPermit.CreatedOn,
                    ModifiedOn = utcNow,
                    CreatedBy = workPermit.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = workPermit.Status
                };

                // The connection is opened only for the transactional writes; the finally block
                // closes it whatever the outcome.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var responseId = await _workPermitV2Repo.UpdateWorkPermitV2Async(dbWorkPermit, transaction).ConfigureAwait(false);
                // A non-positive result from the update is treated as failure, and nothing further
                // is written in the transaction.
                if (responseId <= 0)
                {
                    transaction.Rollback();
                    return false;
                }

                // Runs on the same transaction, so the permit row, action checks and transition
                // history commit or roll back together.
                _workPermitV2Repo.UpdateWorkPermitV2ChecksActionAndTransitionHistory(
                    workPermit.Id,
                    orgId,
                    actionChecksJson,
                    updatedTransitionHistory,
                    currentUserId,
                    transaction);

                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // The transaction is null when the exception came before BeginTransaction, and
                // then there is nothing to roll back.
                if (transaction != null)
                {
                    transaction.Rollback();
                }

                LogError(ex, null, "AutoCloseWorkPermitV2Async");
                return false;
            }
            finally
            {
                // Closes only an open connection, so early failures before Open do not call Close
                // on an unopened connection.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }
        }

        /// <summary>
        /// Parses the stored history as a JSON array, adds one entry object and returns it as
        /// compact JSON. Blank input, or input that is not a valid array, starts a new array, so
        /// unreadable earlier history is replaced rather than kept.
        /// </summary>
        private string AppendTransitionHistoryEntry(string existingHistoryJson, TransitionHistoryEntryDbo entry)
        {
            JArray history;
            if (string.IsNullOrWhiteSpace(existingHistoryJson))
            {
                history = new JArray();
            }
            else
            {
                try
                {
                    history = JArray.Parse(existingHistoryJson);
                }
                catch
                {
                    history = new JArray();
                }
            }

            var newItem = new JObject
            {
                ["StateName"] = entry.StateName,
                ["WorkflowStateId"] = entry.WorkflowStateId,
                ["StateTypeId"] = entry.StateTypeId,
                ["Trigger"] = entry.Trigger,
                ["UserId"] = entry.UserId,
                ["UserName"] = entry.UserName,
                ["UserMimetoRoleId"] = entry.UserMimetoRoleId,
                ["Comments"] = entry.Comments,
                ["TransitionedAt"] = entry.TransitionedAt?.ToString("o"),
                ["CreatedByPicture"] = entry.CreatedByPicture
            };

            history.Add(newItem);
            return history.ToString(Formatting.None);
        }

        /// <summary>
        /// Entry point for a database permit. The site name and category ids come from the caller,
        /// and the category name is passed as null, so the payload's categoryName ends up empty.
        /// </summary>
        private void PublishWorkPermitV2TimerEvent(
            int moduleId,
            WorkPermitV2Dbo workPermit,
            List<int> categoryIds,
            string siteName,
            DateTime eventTimeUtc,
            int requestedBy,
            JToken checks,
            IDictionary<string, List<int>> actorContext,
            string action)
        {
            if (workPermit == null)
            {
                LogInfo("Skipping Work Permit V2 Timer Engine publish because payload is null.", null, "PublishWorkPermitV2TimerEvent");
                return;
            }

            PublishWorkPermitV2TimerEvent(
                moduleId,
                workPermit.Id,
                workPermit.OrganisationId,
                workPermit.Uid,
                workPermit.SiteId,
                siteName,
                workPermit.DueDate,
                workPermit.StartDate,
                workPermit.EndDate,
                workPermit.WorkPermitState,
                workPermit.WorkPermitStateTypeId,
                categoryIds,
                null,
                eventTimeUtc,
                requestedBy,
                checks,
                actorContext,
                action);
        }

        /// <summary>
        /// Entry point for a response DTO. The state, site name, category ids and category name
        /// string all come from the DTO itself.
        /// </summary>
        private void PublishWorkPermitV2TimerEvent(
            int moduleId,
            WorkPermitV2ResponseDto workPermit,
            DateTime eventTimeUtc,
            int requestedBy,
            JToken checks,
            IDictionary<string, List<int>> actorContext,
            string action)
        {
            if (workPermit == null)
            {
                LogInfo("Skipping Work Permit V2 Timer Engine publish because response payload is null.", null, "PublishWorkPermitV2TimerEvent");
                return;
            }

            PublishWorkPermitV2TimerEvent(
                moduleId,
                workPermit.Id,
                workPermit.OrganisationId,
                workPermit.Uid,
                workPermit.SiteId,
                workPermit.SiteName,
                workPermit.DueDate,
                workPermit.StartDate,
                workPermit.EndDate,
                workPermit.WorkPermitStatusName,
                workPermit.WorkPermitStatusId,
                workPermit.CategoryIds,
                workPermit.CategoryNameString,
                eventTimeUtc,
                requestedBy,
                checks,
                actorContext,
                action);
        }

        /// <summary>
        /// Core publisher: the state name is the trigger event, and a blank state skips publishing
        /// with only an info log. Category ids are filtered to positive values and de-duplicated in
        /// order, and the first becomes the primary category. For example, [0, 7, 3, 7] gives [7,
        /// 3] with primary 7. The event is queued in the background with time zone "UTC".
        /// </summary>
        private void PublishWorkPermitV2TimerEvent(
            int moduleId,
            int workPermitId,
            int organisationId,
            string uid,
            int siteId,
            string siteName,
            DateTime? dueDate,
            DateTime startDate,
            DateTime endDate,
            string stateName,
            int stateTypeId,
            List<int> categoryIds,
            string categoryNameString,
            DateTime eventTimeUtc,
            int requestedBy,
            JToken checks,
            IDictionary<string, List<int>> actorContext,
            string action)
        {
            var triggerEvent = stateName;

            if (string.IsNullOrWhiteSpace(triggerEvent))
            {
                LogInfo(string.Format(
                    "Skipping Work Permit V2 Timer Engine publish because state is empty. WorkPermitId={0}",
                    workPermitId), null, "PublishWorkPermitV2TimerEvent");
                return;
            }

            var normalizedCategoryIds =
                (categoryIds ?? new List<int>())
                    .Where(x => x > 0)
                    .Distinct()
                    .ToList();

            var primaryCategoryId =
                normalizedCategoryIds.Any()
                    ? normalizedCategoryIds.First()
                    : (int?)null;

            var sourcePayload = TimerEngineHelper.CreateChecksSourcePayload(
                "Work Permit V2",
                triggerEvent,
                action,
                checks,
                actorContext);
            // Null site and category names are stored as empty strings, so those payload keys are
            // always present.
            sourcePayload["siteName"] = siteName ?? string.Empty;
            sourcePayload["categoryName"] = categoryNameString ?? string.Empty;
            // ToUniversalTime treats a DateTime of unspecified kind as local time before
            // converting, and the result is written in round-trip "o" format.
            sourcePayload["startDate"] = startDate.ToUniversalTime().ToString("o");
            sourcePayload["endDate"] = endDate.ToUniversalTime().ToString("o");
            // dueDate is optional; the key is left out of the payload when the permit has no due
            // date.
            if (dueDate.HasValue)
            {
                sourcePayload["dueDate"] = dueDate.Value.ToUniversalTime().ToString("o");
            }

            LogInfo(string.Format(
                "Queueing Work Permit V2 Timer Engine event. OrgId={0}, ModuleId={1}, WorkPermitId={2}, TriggerEvent={3}",
                organisationId,
                moduleId,
                workPermitId,
                triggerEvent), null, "PublishWorkPermitV2TimerEvent");

            TimerEngineHelper.PublishChecksEventInBackground(
                organisationId,
                moduleId,
                workPermitId,
                uid,
                triggerEvent,
                stateTypeId,
                primaryCategoryId,
                siteId,
                eventTimeUtc,
                "UTC",
                requestedBy,
                sourcePayload);
        }
    }
}

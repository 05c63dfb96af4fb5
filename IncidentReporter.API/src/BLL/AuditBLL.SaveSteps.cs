/*
 * Builds and saves the parts of an audit around its main row: the request check, a new UID, linked
 * tasks and inspections, checks, auditors and reminders, plus queued notices and a change-log
 * entry. Every save step except UID generation and the change-log entry takes the caller's
 * MySqlTransaction, so the caller opens it and commits or rolls it back. The insert and update
 * variants mostly call the same repository save with the current user's id. Update reminders
 * delete before re-inserting, and the UID serial depends on the audit UIDs already stored for the
 * organisation.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The steps AuditBLL's create and update share: the request check, the audit UID, the audit's
    /// tasks, inspections, checks, auditors and reminders, its creation/submit notices (queued for
    /// the notification sender) and its change log.
    /// </summary>
    public partial class AuditBLL
    {
        /// <summary>Error when the request lacks a name, site, audit type or known status, or ends before it starts.</summary>
        private BaseResponse ValidateAuditCreateRequest(int orgId, AuditRequestDTO request)
        {
            // The response starts as an error and only the final branch flips it to success, so
            // the first failing check's message is the one returned. Equal start and end dates
            // pass.
            var response = new BaseResponse(ResponseStatus.Error);
            if (request == null)
                response.Message = "Request body is required.";
            else if (string.IsNullOrWhiteSpace(request.Name))
                response.Message = "Audit name is required.";
            else if (request.SiteId <= 0)
                response.Message = "Site is required.";
            else if (request.AuditTypeId <= 0)
                response.Message = "Audit type is required.";
            else if (!Enum.IsDefined(typeof(AuditStatusEnum), request.AuditStatusId))
                response.Message = "Invalid audit status.";
            else if (request.StartDate > request.EndDate)
                response.Message = "Start date cannot be after End date.";
            else
                response.Status = ResponseStatus.Success;
            return response;
        }

        /// <summary>
        /// The UID in the organisation's AuditUIDFormatOptions form (PageFlags), its serial one more
        /// than the highest among the organisation's audit UIDs of the same prefix.
        /// </summary>
        private async Task<string> GenerateAuditUidAsync(int orgId, AuditShortCodesDTO shortCodes)
        {
            // PageFlags is stored as a JSON array of single-key objects, and the UID format is
            // whichever entry holds the AuditUIDFormatOptions key.
            var preferences = await new OrganisationRepo(_connectionString).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            // A missing preference row or null PageFlags becomes an empty list, which then fails
            // the format check below.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences?.PageFlags ?? "[]") ?? new List<Dictionary<string, object>>();
            var setting = pageFlags.FirstOrDefault(p => p.ContainsKey("AuditUIDFormatOptions"));
            // Newtonsoft deserializes nested objects inside Dictionary<string, object> as JObject,
            // so a value of any other shape gives null options and the exception below.
            var options = (setting?["AuditUIDFormatOptions"] as JObject)?.ToObject<AuditUIDFormatOptions>();
            if (options?.Attributes == null || !options.Attributes.Any())
                throw new InvalidOperationException("UID format configuration for Audit not found.");

            // Without a configured separator, parts are joined with "/".
            string separator = options.Separator ?? "/";
            var optional = options.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();
            foreach (var attribute in options.Attributes)
            {
                // SiteShortCode is dropped only when it is listed as optional and the site has no
                // code. A required but empty code still takes a slot, since string.Join writes
                // null as empty, giving two separators in a row.
                if (optional.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes?.SiteShortCode))
                    continue;
                // Parts follow the configured attribute order. FiveDigitSerialNumber adds nothing
                // here because the serial is always appended after the prefix, wherever it appears
                // in the list.
                if (attribute == "OrganisationShortCode") parts.Add(shortCodes?.OrganisationShortCode);
                else if (attribute == "SiteShortCode") parts.Add(shortCodes?.SiteShortCode);
                else if (attribute == "AuditTypeShortCode") parts.Add(shortCodes?.AuditTypeShortCode);
                else if (attribute == "CurrentYear") parts.Add(DateTime.UtcNow.ToString("yy"));
                else if (attribute == "A_SSC") parts.Add("A");
                else if (attribute != "FiveDigitSerialNumber") throw new InvalidOperationException($"Unknown UID attribute for Audit: {attribute}");
            }
            // The trailing separator keeps prefixes distinct, so "ABC/25/" does not match UIDs
            // beginning "ABC/251".
            string prefix = string.Join(separator, parts) + separator;
            var existing = await _repo.GetExistingAuditUids(orgId).ConfigureAwait(false);
            // Example: attributes OrganisationShortCode, CurrentYear, FiveDigitSerialNumber with
            // org code "ABC" in year 25 give prefix "ABC/25/". If existing UIDs are "ABC/25/00007"
            // and "ABC/25/00003", the max is 7 and the new UID is "ABC/25/00008". A tail that is
            // not a number counts as 0, and no match starts at 00001.
            int serial = existing.Where(u => u.StartsWith(prefix))
                .Select(u => int.TryParse(u.Substring(prefix.Length), out int n) ? n : 0)
                .DefaultIfEmpty(0).Max() + 1;
            return prefix + serial.ToString("D5");
        }

        private Task InsertAuditTasksAsync(int auditId, List<int> taskIds, MySqlTransaction transaction)
        {
            // The current user id is passed for the link rows' audit fields, inside the caller's
            // transaction.
            return _repo.UpdateAuditAssociatedTasks(auditId, taskIds, _currentUserDetails.CurentUserId, transaction);
        }

        private Task InsertAuditInspectionsAsync(int auditId, List<int> inspectionIds, MySqlTransaction transaction)
        {
            return _repo.SaveAuditInspectionsAsync(auditId, inspectionIds, _currentUserDetails.CurentUserId, transaction);
        }

        /// <summary>Links the audit to the request's inspections of the organisation; null or none unlinks all.</summary>
        private async Task UpdateAuditInspectionsAsync(int auditId, int orgId, List<int> inspectionIds, MySqlTransaction transaction)
        {
            // Ids are first filtered to those valid for the organisation; a null or empty request
            // skips the lookup and saves an empty list.
            var valid = inspectionIds != null && inspectionIds.Any()
                ? await _repo.GetValidInspectionIds(inspectionIds, orgId).ConfigureAwait(false)
                : new List<int>();
            await _repo.SaveAuditInspectionsAsync(auditId, valid, _currentUserDetails.CurentUserId, transaction).ConfigureAwait(false);
        }

        private Task InsertAuditChecksAsync(int auditId, JToken checks, MySqlTransaction transaction)
        {
            // The checks are stored as one serialized JSON string. The insert and update paths
            // serialize identically.
            return _repo.SaveAuditChecksAsync(auditId, JsonConvert.SerializeObject(checks), transaction);
        }

        private Task UpdateAuditChecksAsync(int auditId, JToken checks, MySqlTransaction transaction)
        {
            return _repo.SaveAuditChecksAsync(auditId, JsonConvert.SerializeObject(checks), transaction);
        }

        private Task InsertAuditAuditorsAsync(int auditId, List<int> auditorUserIds, List<string> externalAuditorNames, MySqlTransaction transaction)
        {
            return _repo.SaveAuditAuditorsAsync(auditId, auditorUserIds, externalAuditorNames, transaction);
        }

        private Task UpdateAuditAuditors(List<int> auditorUserIds, int auditId, List<string> externalAuditorNames, MySqlTransaction transaction)
        {
            return _repo.SaveAuditAuditorsAsync(auditId, auditorUserIds, externalAuditorNames, transaction);
        }

        private Task CreateAuditRemindersAsync(AuditRequestDTO request, AuditDBO audit, MySqlTransaction transaction)
        {
            // New audits time their reminders from the due date already set on the audit row.
            return SaveAuditRemindersAsync(audit.OrganisationId, audit.Id, audit.Uid, audit.DueDate, request.RemindersConfig, transaction);
        }

        /// <summary>The audit's reminders are replaced by the request's, timed from its due date (else the stored one).</summary>
        private async Task UpdateAuditRemindersAsync(UpdateAuditRequestDto request, AuditDBO audit, MySqlTransaction transaction)
        {
            // Old reminder rows go first so the re-inserted set replaces them rather than adding
            // to them; both calls share the transaction.
            await _repo.DeleteAuditRemindersByAuditId(audit.Id, transaction).ConfigureAwait(false);
            await SaveAuditRemindersAsync(audit.OrganisationId, audit.Id, audit.Uid, request.DueDate ?? audit.DueDate, request.RemindersConfig, transaction)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// One reminder row per configured reminder and one status row per reminded user, due the
        /// reminder's days/hours/minutes before the due date (ReminderTime 1: after it).
        /// </summary>
        private async Task SaveAuditRemindersAsync(int orgId, int auditId, string auditUid, DateTime dueDate, List<AuditReminderDBO> reminders, MySqlTransaction transaction)
        {
            // The request's reminder objects are filled in place with the audit's ids and audit
            // fields before insert, and a null list saves nothing.
            foreach (var reminder in reminders ?? new List<AuditReminderDBO>())
            {
                reminder.OrganisationId = orgId;
                reminder.AuditId = auditId;
                reminder.AuditUid = auditUid;
                // The user list is also stored as raw JSON, e.g. [3,7], next to the per-user
                // status rows made below.
                reminder.UserIdRaw = JsonConvert.SerializeObject(reminder.UserId ?? new List<int>());
                reminder.CreatedBy = _currentUserDetails.CurentUserId;
                reminder.CreatedOn = DateTime.UtcNow;
                reminder.Status = true;
                int reminderId = await _repo.InsertAuditReminderAsync(reminder, transaction).ConfigureAwait(false);

                // Any ReminderTime other than 1 counts as before the due date. Example: due 10:00
                // with Days 1, Hours 2, Minutes 0 triggers at 08:00 the day before; with
                // ReminderTime 1 it triggers at 12:00 the day after.
                int sign = reminder.ReminderTime == 1 ? 1 : -1;
                var trigger = dueDate.AddDays(sign * reminder.Days).AddHours(sign * reminder.Hours).AddMinutes(sign * reminder.Minutes);
                // Every user gets the same trigger time and starts Pending, keyed by the reminder
                // id just inserted.
                foreach (var userId in reminder.UserId ?? new List<int>())
                {
                    await _repo.InsertAuditReminderStatusAsync(new AuditReminderStatusDBO
                    {
                        OrganisationId = orgId, ReminderId = reminderId, AuditId = auditId, UserId = userId,
                        ReminderStatus = (int)ReminderStatus.Pending, ReminderTriggerDate = trigger
                    }, transaction).ConfigureAwait(false);
                }
            }
        }

        /// <summary>Queues the audit creation notice to the auditors (AUDIT_CREATION_NOTIFICATION).</summary>
        private void SendAuditCreationNotification(int orgId, int auditId, List<int> auditorUserIds)
        {
            QueueAuditNotification(Events.AUDIT_CREATION_NOTIFICATION, orgId, auditId, auditorUserIds);
        }

        /// <summary>Queues the audit submitted notice (AUDIT_CREATION_NOTIFICATION_SUBMIT).</summary>
        private void SendAuditCreationNotificationSubmit(int orgId, int auditId, List<int> auditorUserIds)
        {
            QueueAuditNotification(Events.AUDIT_CREATION_NOTIFICATION_SUBMIT, orgId, auditId, auditorUserIds);
        }

        private void QueueAuditNotification(Events eventName, int orgId, int auditId, List<int> auditorUserIds)
        {
            // The event carries only ids as strings; a null auditor list goes out as "[]".
            // Delivery is left to whatever consumes the configured notifications topic.
            var notification = new Event(eventName.ToString());
            notification.Add("AuditorsUserIds", JsonConvert.SerializeObject(auditorUserIds ?? new List<int>()));
            notification.Add("AuditId", auditId.ToString());
            notification.Add("OrgId", orgId.ToString());
            NsqHelper.AddToNSQ(notification, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>
        /// Logs the audit's change (old and new values) in the change log and keeps the history
        /// comment, with the user's own comment after it, under the audit module.
        /// </summary>
        private async Task LogAuditAsync(int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType,
            AuditLogAuditDTO oldData = null, AuditLogAuditDTO auditData = null, string comment = null)
        {
            int userId = _currentUserDetails.CurentUserId;
            // The organisation id comes from the stored audit and is 0 when no audit has that id.
            var audit = await _repo.GetAuditByIdAsync(entityId).ConfigureAwait(false);
            await new AuditLogHelper().LogGenericAuditAsync(new LogGenericAuditRequest
            {
                ModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Audit Management"),
                EntityId = entityId,
                EntityTypeEnum = entityType,
                ChangeType = changeType,
                OldValue = oldData,
                NewValue = auditData,
                UserId = userId,
                OrganisationId = audit?.OrganisationId ?? 0,
                ChangedByName = new UsersRepo(_connectionString).GetUserNameById(userId)
            }, comment).ConfigureAwait(false);
        }

        /// <summary>Sets the published parent task inactive, inside the publishing transaction.</summary>
        private Task SoftDeleteTaskById(int taskId, int orgId, MySqlTransaction transaction)
        {
            // The repository is built on the transaction's connection rather than the connection
            // string.
            return new TaskRepo(transaction.Connection).SoftDeleteTasksById(orgId, new List<int> { taskId });
        }
    }
}

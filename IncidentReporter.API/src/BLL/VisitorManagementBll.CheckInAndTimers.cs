/*
 * This part of VisitorManagementBll handles the follow-up work after a visitor record changes. It
 * writes a Check-In state onto the visitor header and queues orchestrator notifications over NSQ,
 * sends the visitor a gate-pass PDF link, and reads stored transition history. It also builds an
 * Excel DataTable, fills associated modules for a list, and publishes timer-engine events that
 * carry a checkout due date taken from the record's checks JSON. On the Check-In path one
 * contextParams dictionary is shared. EntityContext.Parameters of every request refers to that
 * same object, so a pdfLink entry added later by AddPdfLinkToContextAsync still shows through each
 * request. The notification methods catch and log exceptions instead of rethrowing them.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.API.Services;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
namespace IncidentReporter.API.BLL
{
    public partial class VisitorManagementBll : BaseBLL
    {
        /// <summary>
        /// Applies the Check-In entity-state transition post-success: updates the VM header's
        /// VisitorState and VisitorStateTypeId columns and publishes the transition's
        /// notifications to the notification orchestrator.
        /// Errors are logged and not rethrown.
        /// </summary>
        private async Task ApplyCheckInStateAndNotifyAsync(
            int orgId,
            VisitorManagementResponseDto visitor,
            VisitorManagementDbo visitorRecord,
            EntityStateTransitionResponseDto checkInTransition,
            Dictionary<string, List<int>> actorContext)
        {
            try
            {
                // Without a target state type there is nothing to store, so this returns before
                // any database write or notification.
                if (!checkInTransition.NewStateTypeId.HasValue)
                {
                    LogInfo($"[VM-ExportPass] Check-In transition returned no NewStateTypeId — " +
                        $"visitorManagementId={visitorRecord.Id} orgId={orgId}.",
                        callerName: nameof(this.ApplyCheckInStateAndNotifyAsync));
                    return;
                }

                // The visitor's own user id is recorded as the modifier; a null VisitorUserId is
                // stored as 0.
                int actorUserId = visitor.VisitorUserId ?? 0;
                DateTime now = DateTime.UtcNow;

                // A fresh row object is built rather than mutating visitorRecord: identity and
                // creation fields are copied across, only state, state type and the modified stamp
                // change, and Status is forced to Active.
                VisitorManagementDbo updatedVisitor = new VisitorManagementDbo
                {
                    Id = visitorRecord.Id,
                    Uid = visitorRecord.Uid,
                    OrganisationId = visitorRecord.OrganisationId,
                    SiteId = visitorRecord.SiteId,
                    CategoryId = visitorRecord.CategoryId,
                    VisitorState = checkInTransition.NewState,
                    VisitorStateTypeId = checkInTransition.NewStateTypeId.Value,
                    CreatedOn = visitorRecord.CreatedOn,
                    ModifiedOn = now,
                    CreatedBy = visitorRecord.CreatedBy,
                    ModifiedBy = actorUserId,
                    Status = RecordStatus.Active
                };

                int rows = await _visitorManagementRepo.UpdateAsync(updatedVisitor).ConfigureAwait(false);
                // When no row was updated, notifications are not sent, so nobody is told about a
                // state that was never stored.
                if (rows <= 0)
                {
                    LogInfo($"[VM-ExportPass] Check-In state update affected 0 rows — " +
                        $"visitorManagementId={visitorRecord.Id} orgId={orgId}.",
                        callerName: nameof(this.ApplyCheckInStateAndNotifyAsync));
                    return;
                }

                // The module id is looked up by its display name and goes into every notification
                // context built below.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Visitor Management");
                // These parameters are shared by every request in this batch; the email footer is
                // fetched once here and reused.
                Dictionary<string, string> contextParams = new Dictionary<string, string>
                {
                    { "visitorManagementId", visitorRecord.Id.ToString() },
                    { "orgId", orgId.ToString() },
                    { "emailFooter", await GetEmailFooterAsync(orgId).ConfigureAwait(false) }
                };

                var checkInNotifications = new List<NotificationOrchestratorRequestDto>();
                // Each configured notification on the transition becomes one orchestrator request.
                // A null or empty list leaves the batch empty, and the skipped branch then logs
                // the new state instead.
                if (checkInTransition.Notifications != null && checkInTransition.Notifications.Any())
                {
                    checkInNotifications.AddRange(checkInTransition.Notifications.Select(n => new NotificationOrchestratorRequestDto
                    {
                        TemplateId = n.TemplateId,
                        TargetType = n.TargetType,
                        RecipientScopePolicy = n.RecipientScopePolicy,
                        NotificationContext = new NotificationContextBuilder().Build(orgId, moduleId, "visitor_management", visitorRecord.Id, contextParams),
                        EntityType = "visitor_management",
                        NotifyUserId = n.NotifyUserId,
                        NotifyRoleId = n.NotifyRoleId,
                        NotifyDynamicActor = n.DynamicActorKey,
                        ActorContext = actorContext,
                        EntityContext = new EntityContextDto { Parameters = contextParams }
                    }));
                }

                if (checkInNotifications.Any())
                {
                    // This must run before queueing so that pdfLink lands in the shared
                    // dictionary. It logs and swallows its own errors, so a failed PDF still lets
                    // the notifications go out, only without the link.
                    await AddPdfLinkToContextAsync(orgId, visitorRecord.Id, checkInNotifications, contextParams).ConfigureAwait(false);
                    string topic = System.Configuration.ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                    LogInfo($"[VM-Notify] Orchestrator (Check-In) | visitorId={visitorRecord.Id} " +
                        $"orgId={orgId} count={checkInNotifications.Count} " +
                        $"topic={topic}");
                    NsqHelper.AddToNSQ(checkInNotifications, topic, false);
                }
                else
                {
                    LogInfo($"[VM-Notify] Orchestrator (Check-In) skipped | " +
                        $"visitorId={visitorRecord.Id} orgId={orgId} " +
                        $"newState={checkInTransition.NewState}");
                }
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(this.ApplyCheckInStateAndNotifyAsync));
            }
        }

        private void NotifyVisitorWithGatePassPdf(
            int orgId,
            int visitorManagementId,
            VisitorManagementResponseDto visitor,
            string pdfRelativePath)
        {
            try
            {
                // The gate pass needs a concrete recipient user; a missing, zero or negative id
                // skips sending entirely.
                if (!visitor.VisitorUserId.HasValue || visitor.VisitorUserId.Value <= 0)
                {
                    LogInfo($"[VM-Notify] Gate-pass skipped — no VisitorUserId | " +
                        $"visitorManagementId={visitorManagementId} orgId={orgId}.",
                        callerName: nameof(this.NotifyVisitorWithGatePassPdf));
                    return;
                }

                // The relative path is turned into a public URL, and its last segment becomes the
                // attachment name, so "gatepass/VM-12.pdf" yields "VM-12.pdf".
                string attachmentUrl = RecordPdfLinkHelper.BuildPublicUrl(pdfRelativePath);
                // Unlike the Check-In batch, this request names an EventType and sets no
                // TemplateId; the attachment details travel in Metadata rather than in the entity
                // parameters.
                var notification = new NotificationOrchestratorRequestDto
                {
                    EntityType = "visitor_management",
                    EventType = "visitor_gate_pass_issued",
                    NotifyUserId = visitor.VisitorUserId.Value,
                    EntityContext = new EntityContextDto
                    {
                        Parameters = new Dictionary<string, string>
                        {
                            { "visitorManagementId", visitorManagementId.ToString() },
                            { "orgId", orgId.ToString() }
                        }
                    },
                    Metadata = new Dictionary<string, string>
                    {
                        { "attachmentUrl", attachmentUrl },
                        { "attachmentFilename", Path.GetFileName(pdfRelativePath) }
                    }
                };

                string topic = System.Configuration.ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                LogInfo($"[VM-Notify] Orchestrator (Gate Pass) | " +
                    $"visitorManagementId={visitorManagementId} orgId={orgId} " +
                    $"visitorUserId={visitor.VisitorUserId.Value} topic={topic}");
                NsqHelper.AddToNSQ(new List<NotificationOrchestratorRequestDto> { notification }, topic, false);
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(this.NotifyVisitorWithGatePassPdf));
            }
        }

        /// <summary>
        /// If any notification's template uses {{pdfLink}}, generates and registers the PDF link in contextParams.
        /// </summary>
        private async Task AddPdfLinkToContextAsync(int orgId, int visitorManagementId, List<NotificationOrchestratorRequestDto> notifications, Dictionary<string, string> contextParams)
        {
            try
            {
                // Template usage is checked first, so no record reload or PDF generation happens
                // when no template references the variable.
                bool usesPdfLink = await AnyTemplateUsesPdfLinkAsync(notifications).ConfigureAwait(false);
                if (!usesPdfLink)
                    return;

                // The visitor is reloaded here because only its id is passed in; the loaded record
                // supplies the Uid used for the link.
                var visitor = await _visitorManagementRepo.GetByIdAsync(orgId, visitorManagementId).ConfigureAwait(false);
                await AddGeneratedPdfLinkAsync(orgId, visitorManagementId, visitor, contextParams).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(AddPdfLinkToContextAsync));
            }
        }

        private async Task<bool> AnyTemplateUsesPdfLinkAsync(List<NotificationOrchestratorRequestDto> notifications)
        {
            // Requests without a TemplateId are left out; if none of them has one, an empty id
            // list is passed to the repository.
            var templateIds = notifications.Where(n => n.TemplateId.HasValue).Select(n => n.TemplateId.Value).ToList();
            return await new NotificationsRepo(_conn).AnyTemplateUsesVariableAsync(templateIds, "pdfLink").ConfigureAwait(false);
        }

        private async Task AddGeneratedPdfLinkAsync(int orgId, int visitorManagementId, VisitorManagementResponseDto visitor, Dictionary<string, string> contextParams)
        {
            // A record that could not be loaded adds no link and leaves contextParams unchanged.
            if (visitor == null)
                return;

            // PDF generation is passed as a delegate, so RecordPdfLinkHelper decides whether and
            // when to call it.
            await RecordPdfLinkHelper.AddGeneratedPdfLinkAsync(
                contextParams,
                visitor.Uid,
                () => GenerateRecordPdfAsync(orgId, visitorManagementId, visitor, null)).ConfigureAwait(false);
        }

        private List<AuditLogTransitionHistoryDbo> GetExistingTransitionHistory(int visitorId)
        {
            // This blocks synchronously on the async repository call. Exceptions from the fetch
            // itself are not caught here and reach the caller.
            string json = _visitorManagementRepo.GetTransitionHistoryAsync(visitorId).GetAwaiter().GetResult();
            // A blank history, JSON null, or malformed JSON all give an empty list, so callers can
            // append to the result without null checks.
            if (string.IsNullOrWhiteSpace(json))
                return new List<AuditLogTransitionHistoryDbo>();

            try
            {
                return JsonConvert.DeserializeObject<List<AuditLogTransitionHistoryDbo>>(json) ?? new List<AuditLogTransitionHistoryDbo>();
            }
            catch
            {
                return new List<AuditLogTransitionHistoryDbo>();
            }
        }

        #region Export to Excel

        /// <summary>
        /// Converts a list of VisitorManagementResponseDto to a DataTable for Excel export.
        /// </summary>
        private DataTable ConvertVisitorManagementToDataTable(List<VisitorManagementResponseDto> visitors)
        {
            DataTable dataTable = new DataTable();

            // Define columns
            dataTable.Columns.Add("Visitor UID");
            // The column names are also used as row keys below, so renaming a column means
            // changing both places.
            dataTable.Columns.Add("Created On");
            dataTable.Columns.Add("Modified On");
            dataTable.Columns.Add("Site");
            dataTable.Columns.Add("Category");
            dataTable.Columns.Add("Raised By");
            dataTable.Columns.Add("Status");

            // Add rows to the DataTable
            foreach (var visitor in visitors)
            {
                DataRow row = dataTable.NewRow();
                row["Visitor UID"] = visitor.Uid;
                // The pattern gives a two-digit day, an abbreviated month name and a 12-hour time
                // with an AM/PM marker. Month names and markers follow the current culture.
                row["Created On"] = visitor.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Modified On"] = visitor.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Site"] = visitor.SiteName;
                row["Category"] = visitor.CategoryName;
                row["Raised By"] = visitor.InitiatedByName;
                row["Status"] = visitor.VisitorStatusName;

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        #endregion

        /// <summary>
        /// Populates AssociatedModules for each item in list via single condition query; uses shared helper.
        /// </summary>
        private async Task AttachAssociatedModulesToListAsync(int orgId, int moduleId, List<VisitorManagementResponseDto> visitors)
        {
            // A null or empty list returns at once without querying.
            if (visitors == null || !visitors.Any()) return;
            List<int> visitorIds = visitors.Select(i => i.Id).ToList();
            // One query covers every id. Items with no entry in the result get an empty list
            // rather than null, so AssociatedModules is always set.
            var dict = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, visitorIds, true).ConfigureAwait(false);
            foreach (var item in visitors)
                item.AssociatedModules = dict.ContainsKey(item.Id) ? dict[item.Id] : new List<AssociatedModuleRecordDto>();
        }

        #region Workflow-Driven Timer Scheduling

        /// <summary>
        /// Publishes a Visitor Management lifecycle event to the Timer Engine.
        /// The event is queued in the background and will NOT block visitor CRUD response.
        ///
        /// This method just forwards (org, module, record, triggerEvent) and lets downstream
        /// resolve which rules fire.
        /// </summary>
        private void PublishVisitorManagementTimerEvent(
            int moduleId,
            int orgId,
            int recordId,
            string uid,
            string state,
            int? stateTypeId,
            int? categoryId,
            int? siteId,
            JToken checks,
            string triggerEvent,
            DateTime eventTimeUtc,
            int requestedBy)
        {
            // The payload always carries the module name and the current state; a null state is
            // sent as an empty string.
            JObject sourcePayload = new JObject
            {
                ["moduleName"] = "Visitor Management",
                ["currentState"] = state ?? string.Empty
            };
            // dueDate is added only when the checks contain a parsable checkout value.
            // ToUniversalTime treats a value of unspecified kind as local server time, and the "o"
            // format writes it with a trailing Z.
            DateTime? vmDueDate = ResolveVmCheckoutDateTime(checks);
            if (vmDueDate.HasValue)
            {
                sourcePayload["dueDate"] = vmDueDate.Value.ToUniversalTime().ToString("o");
            }

            // A blank trigger event falls back to the state name, so the state itself becomes the
            // event type.
            string eventType = string.IsNullOrWhiteSpace(triggerEvent) ? state : triggerEvent;
            LogInfo($"Queueing Visitor Management Timer Engine event. OrgId={orgId}, ModuleId={moduleId}, RecordId={recordId}, TriggerEvent={eventType}");
            // EventTime is forwarded unchanged, and Timezone is fixed to "UTC", so callers must
            // already pass a UTC time.
            TimerEngineHelper.PublishEventsInBackground(
            new TimerEngineEventRequestDto
            {
                OrganisationId = orgId,
                SourceModuleId = moduleId,
                SourceRecordId = recordId,
                SourceRecordUid = uid,
                TriggerEvent = eventType,
                CurrentStatusId = stateTypeId,
                CategoryId = categoryId,
                SiteId = siteId,
                EventTime = eventTimeUtc,
                Timezone = "UTC",
                RequestedBy = requestedBy,
                SourcePayload = sourcePayload
            });
        }

        /// <summary>
        /// Expects JSON shaped like {"Sections":[{"Checks":[{"Check":...,"Value":...}]}]} and
        /// returns the first matching check whose value parses. Null tokens and sections without a
        /// Checks array are skipped.
        /// </summary>
        private static DateTime? ResolveVmCheckoutDateTime(JToken checks)
        {
            if (checks == null || checks.Type == JTokenType.Null)
            {
                return null;
            }

            // A missing Sections key, or one that is not an array, means no due date.
            JArray sections = checks["Sections"] as JArray;
            if (sections == null)
            {
                return null;
            }

            foreach (JToken section in sections)
            {
                if (section == null || section.Type == JTokenType.Null)
                {
                    continue;
                }

                JArray sectionChecks = section["Checks"] as JArray;
                if (sectionChecks == null)
                {
                    continue;
                }

                foreach (JToken check in sectionChecks)
                {
                    if (check == null || check.Type == JTokenType.Null)
                    {
                        continue;
                    }

                    string checkName = check["Check"]?.ToString();
                    if (!IsVmCheckoutDateTimeCheck(checkName))
                    {
                        continue;
                    }

                    // A matching check with a blank or unparsable value does not end the search;
                    // later checks can still supply the date. Parsing uses the current culture.
                    string rawValue = check["Value"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(rawValue) && DateTime.TryParse(rawValue, out DateTime checkoutValue))
                    {
                        return checkoutValue;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Three names are accepted and compared case-insensitively, so "checkout time" matches
        /// while "Checkout" alone does not.
        /// </summary>
        private static bool IsVmCheckoutDateTimeCheck(string checkName)
        {
            if (string.IsNullOrWhiteSpace(checkName))
            {
                return false;
            }

            // Primary keyword used for Visitor Management timer due-date extraction.
            // Keep compatibility aliases in case downstream check naming varies per org.
            return string.Equals(checkName, "Checkout Date and Time", StringComparison.OrdinalIgnoreCase)
                || string.Equals(checkName, "Checkout Time", StringComparison.OrdinalIgnoreCase)
                || string.Equals(checkName, "Expected Checkout Time", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        /// <summary>
        /// Both helpers log under the fixed caller name "RenderVisitorPdfAsync" rather than the
        /// real caller, so their entries group under that name.
        /// </summary>
        private void LogRenderPdfInfo(string message)
        {
            LogInfo(message, callerName: "RenderVisitorPdfAsync");
        }

        private void LogRenderPdfError(Exception exception)
        {
            LogError(exception, callerName: "RenderVisitorPdfAsync");
        }

        /// <summary>
        /// Holds visitor contact details plus an optional host user id; PersonToVisitUserId is
        /// nullable so a visit with no host user can be represented.
        /// </summary>
        private sealed class VisitorChecksData
        {
            public string Name { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Phone { get; set; }
            public string CountryCode { get; set; }
            public int? PersonToVisitUserId { get; set; }
        }
    }
}

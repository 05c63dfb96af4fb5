/*
 * Implements the safety alert workflow operations for module 24: create, update, list, delete, PDF
 * export data and the jsReport payload. Create and update follow the same steps. They look up the
 * module's v2 behaviour, combine its action-check definition with the one in the request, work out
 * a workflow state, and strip reserved CheckList keys before writing. Create and update return
 * their HTTP response as soon as the main write is done. A background task then carries on with
 * state tables, associations, notifications and activity logging. Any failure in that task is only
 * logged. List, download and the jsReport builder read stored rows and reshape them into JSON for
 * callers or report templates.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Models.DTOs.SafetyAlerts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class SafetyAlertsBll : BaseBLL
    {
        /// <summary>
        /// Creates an alert and returns 201 with its Uid, not its numeric id. Only the row insert
        /// happens before the response. Everything else runs later in a background task.
        /// </summary>
        public async Task<BaseResponse> safetyAlertsCreate(
    SafetyAlertCreateRequestDto request,
    int orgId,
    JToken authUser)
        {
            // A failure before the background task starts is logged and returned as a 500. A
            // failure inside the task never reaches this catch.
            try
            {
                // The user id taken from the token is recorded as the actor on the insert and on
                // every later DAL call.
                var userId = TokenHelper.GetUserFromToken(authUser);

                // ── 1. Validate module ─────────────────────────────────────────────
                var moduleId = 24;
                // The module named in the request must have a v2 behaviour row. Without one the
                // method returns early, before any write.
                var moduleV2Behavior = safetyAlertsDAL.GetModuleV2Behavior(request.Module);
                if (moduleV2Behavior == null)
                {
                    return new BaseResponse(
                        StatusCodes.Status404LocationNotFound,
                        "Workflow module behavior (v2) was not found for this module.");
                }

                // The module's stored definition and any definition found in the request's
                // ActionChecks are joined by And. The primary action check is then forced into the
                // result, so the workflow state below always sees it.
                var effectiveSacQuestionsDefinitionJson =
                    ActionsChecksStateHelper.EnsurePrimaryActionCheckArePresentInDefinition(
                        ActionsChecksStateHelper.And(
                            ActionsChecksStateHelper.GetSacDefinitionFromModuleV2Behavior(moduleV2Behavior),
                            ActionsChecksStateHelper.TryGetSacDefinitionFromActionChecks(
                                request.ActionChecks)));

                // The enabled flag is read for module 24 and this organisation. Together with the
                // definition, it decides which workflow state GetSafetyAlertsWorkflowState
                // returns.
                bool entityWorkflowEnabled =
                    await EntityStateWorkflowHandler.IsModuleEntityWorkflowEnabledAsync(moduleId, orgId);
                // The state gives the WorkflowStatusKey stored on the row and the
                // PrimaryActionCheckNextValues persisted later in the background task.
                var workflowState = safetyAlertsDAL.GetSafetyAlertsWorkflowState(
                    entityWorkflowEnabled, effectiveSacQuestionsDefinitionJson, orgId);

                // When the caller sends no AlertId, it is set to 1 before the insert.
                request.AlertId = request.AlertId ?? 1;

                // ── 2. Strip reserved CheckList keys only ─────────────────────────
                EntityStateWorkflowCreateStripHelper.StripReservedDynamicPayloadKeys(
                    request.ActionChecks,
                    ActionsChecksStateHelper.ReservedCheckListKeys);

                // ── 3. INSERT ─────────────────────────────────────────────────────
                var safetyAlertId = safetyAlertsDAL.InsertSafetyAlert(
                    request, userId, workflowState, workflowState.WorkflowStatusKey, orgId);

                // The Uid is read back right after the insert. This is the value the 201 response
                // carries.
                var safetyAlertUid = safetyAlertsDAL.GetSafetyAlertUidById(safetyAlertId);

                // ── 4 & 6 & 8 & 10 & 11: Fire-and-forget post-insert work ─────────
                _ = Task.Run(async () =>
                {
                    // The steps run in order. If one throws, the steps after it are skipped and
                    // the exception is only logged; the caller has already received 201.
                    try
                    {
                        // 4. Persist new state tables
                        safetyAlertsDAL.PersistSafetyAlertStateFromWorkflowNewCreateResult(
                            safetyAlertId, orgId, workflowState.PrimaryActionCheckNextValues);

                        // 6. Associated module records
                        const int initialState = (int)AlertState.LiveAlertAdded;
                        // Associated module records are inserted only when the request's
                        // AlertState equals LiveAlertAdded. For any other starting state, the
                        // records in the request are ignored at create.
                        if (request.AlertState == initialState)
                            safetyAlertsDAL.InsertSafetyAlertAssociatedModuleRecords(
                                safetyAlertId, userId, request.AssociatedModuleRecords, orgId);

                        // 8. Assigned users
                        if (request.AssignedTo?.Count > 0)
                            safetyAlertsDAL.safetyAlertsAssignedUsers<int>(
                                safetyAlertId, request.AssignedTo, userId,
                                SafetyAlertsEnum.assgined, orgId);

                        // 10. Notifications
                        var audience = request.NotificationAudience ?? DefaultNotificationAudience();
                        // Sends the notification to the request's audience, or to
                        // DefaultNotificationAudience when none was given. A null AssignedTo is
                        // passed as an empty list, so the notifier never gets null recipients.
                        SafetyAlertsNotificationControl.sendNotificationAction(
                            audience,
                            request.AssociatedModuleRecords,
                            request.AssignedTo ?? new List<int>(),
                            safetyAlertId, userId, orgId,
                            request.LocationId,
                            moduleId,
                            WorkflowModuleScope.Safety);

                        // 11. Job processing (legacy activity log)
                        RecordCreateSafetyAlertLegacyActivity(
                            safetyAlertId, request, userId, orgId, authUser);
                    }
                    catch (Exception ex)
                    {
                        // Logs the database id of the alert so a failed background step can be
                        // traced to its row.
                        await _logger.Error(authUser, ex,
                            $"Error processing safety alert creation post-processing for schemaId: {safetyAlertId}");
                    }
                });

                // Sent before the background task finishes. A 201 therefore does not mean the
                // notifications or state tables have been written yet.
                return new BaseResponse(StatusCodes.Status201Created,
                    "Safety alert entry submitted successfully",
                    new { safetyAlertId = safetyAlertUid });
            }
            catch (Exception ex)
            {
                // Create-time errors are logged against the organisation, because no alert id
                // exists yet.
                await _logger.Error(authUser, ex,
                    $"Error submitting safety alert entry for orgId: {orgId}");
                // Returns a bare 500 with no message, so error details stay in the log only.
                return new BaseResponse(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Updates an alert in several steps. It snapshots the old assignees, records and state,
        /// then writes the row, state tables, assignees and added records synchronously. Activity
        /// logging, record deletion and notifications run afterwards in a background task.
        /// </summary>
        public async Task<BaseResponse> safetyAlertsUpdate(
     UpdateSafetyAlertRequestDto request,
     int orgId,
     JToken authUser)
        {
            // Returns 404 for a missing module behaviour or a missing alert. Returns 500 when the
            // DAL update reports failure or anything throws.
            try
            {
                var userId = TokenHelper.GetUserFromToken(authUser);
                // The module id is fixed at 24 and is used for the workflow flag and for every
                // notification.
                const int moduleId = 24;

                // Same module behaviour check as create. The method returns 404 before anything is
                // read or written for the alert.
                var moduleV2Behavior = safetyAlertsDAL.GetModuleV2Behavior(request.Module);
                if (moduleV2Behavior == null)
                    return new BaseResponse(
                        StatusCodes.Status404LocationNotFound,
                        "Workflow module behavior (v2) was not found for this module.");

                // Builds the same merged definition as create, so update and create derive
                // workflow state by the same rules.
                var effectiveSacQuestionsDefinitionJson =
                    ActionsChecksStateHelper.EnsurePrimaryActionCheckArePresentInDefinition(
                        ActionsChecksStateHelper.And(
                            ActionsChecksStateHelper.GetSacDefinitionFromModuleV2Behavior(moduleV2Behavior),
                            ActionsChecksStateHelper.TryGetSacDefinitionFromActionChecks(
                                request.ActionChecks)));

                // The workflow flag is read fresh on every update, so a change in the
                // organisation's setting applies to the next update.
                bool entityWorkflowEnabled =
                    await EntityStateWorkflowHandler.IsModuleEntityWorkflowEnabledAsync(moduleId, orgId);

                // The resulting state supplies the status key, the WorkflowId used in the
                // background task, and the next values for the state tables.
                var workflowState = safetyAlertsDAL.GetSafetyAlertsWorkflowState(
                    entityWorkflowEnabled, effectiveSacQuestionsDefinitionJson, orgId);

                // Maps the workflow status key to an organisation state id. The client-sent
                // AlertState is then overwritten with this value.
                var resolvedStateId = OrganisationWorkflowStateIdResolver.ResolveByStateId(
                    workflowState.WorkflowStatusKey);

                request.AlertState = resolvedStateId;

                // Because AlertState was just overwritten, the retrospective flag depends only on
                // the resolved state id. It is true when that id is 2.
                bool isRetrospective = request.AlertState == 2;

                // Must run before UpdateSafetyAlert. Its WorkflowIdMap and WorkFlowMap describe
                // the alert as it was, and they are passed later to the activity recorder.
                var legacyContext = safetyAlertsDAL.LoadSafetyAlertLegacyPreUpdateContext(
                    request.AlertId, isRetrospective);
                // When AlertFound is false the method returns 404, and no snapshot or write has
                // happened.
                if (!legacyContext.AlertFound)
                    return new BaseResponse(
                        StatusCodes.Status404LocationNotFound,
                        "Safety alert was not found or does not belong to this organisation.");

                var preUpdateStateHistoryRows =
                    safetyAlertsDAL.GetSafetyAlertStateHistoryByAlertId(request.AlertId, orgId) ?? new List<SafetyAlertStateHistoryDbo>();

                // Reserved keys are removed from ActionChecks after the definition above has been
                // read from them, but before the row is written.
                EntityStateWorkflowCreateStripHelper.StripReservedDynamicPayloadKeys(
                    request.ActionChecks,
                    ActionsChecksStateHelper.ReservedCheckListKeys);

                // The previous assignees and records are snapshotted before the update. The
                // background notifiers compare them with the new values to decide who to notify.
                var oldAssignedUsers =
                    safetyAlertsDAL.GetSafetyAlertsAssignedUsers(request.AlertId) ?? new List<int>();
                // A null result becomes an empty list, so the comparison treats the alert as
                // having had no records.
                var oldRecords =
                    safetyAlertsDAL.GetSafetyAlertRecords(request.AlertId) ?? new List<ModuleAssociationRecord>();
                // A missing row gives oldState 0.
                var oldState = safetyAlertsDAL.GetSafetyAlertsById(request.AlertId)?.CurrentState ?? 0;

                // Writes the row. If ack.Success is false the method returns 500, and the state
                // tables, assignees and records below are left untouched.
                var ack = safetyAlertsDAL.UpdateSafetyAlert(
                    request, userId, workflowState, workflowState.WorkflowStatusKey, orgId);
                // Failure here is reported with a message, unlike the bare 500 from the catch
                // block.
                if (!ack.Success)
                    return new BaseResponse(StatusCodes.Status500InternalServerError,
                        "Failed to update safety alert.");

                // Persist new state tables
                safetyAlertsDAL.PersistSafetyAlertStateFromWorkflowNewCreateResult(
                    request.AlertId, orgId, workflowState.PrimaryActionCheckNextValues);

                // This read comes after the update, so AssignedTo and AlertResolutionSummary
                // reflect the stored row after UpdateSafetyAlert; the old state is read above.
                var existing = safetyAlertsDAL.GetSafetyAlertsById(request.AlertId);

                // From here on, the id returned by the DAL is used. It is the one captured by the
                // background task and passed to every later call.
                request.AlertId = ack.AlertId;
                // A local copy is kept so the closure and log messages use the acknowledged id.
                var safetyAlertId = ack.AlertId;

                // Assigned users + records
                if (request.AssignedTo?.Count > 0)
                    safetyAlertsDAL.safetyAlertsAssignedUsers<int>(
                        ack.AlertId, request.AssignedTo, userId,
                        SafetyAlertsEnum.assgined, orgId);
                else
                    safetyAlertsDAL.safetyAlertsAssignedUsers<int>(
                        request.AlertId, new List<int>(), userId,
                        SafetyAlertsEnum.assgined, orgId);

                // Records are only added here, and only when some were sent. Removing records is a
                // separate background step triggered by DeleteAssociatedModuleRecord.
                if (request.AssociatedModuleRecords?.Count > 0)
                    safetyAlertsDAL.AddAssociatedModuleRecords(
                        ack.AlertId, userId, request.AssociatedModuleRecords, orgId);

                // The 200 response does not wait for this task. An error inside it is only logged.
                _ = Task.Run(async () =>
                {
                    // The activity is recorded first. A throw from it skips the record deletion
                    // and all notifications that follow.
                    try
                    {
                        // Loads the workflow chosen by this update, so the recorder can compare it
                        // with the pre-update maps in legacyContext.
                        var newWf = safetyAlertsDAL.GetWorkFlowByWorkFlowId(workflowState.WorkflowId, orgId);
                        // The DAL decides from the new workflow and the old maps whether a legacy
                        // activity entry is written.
                        await safetyAlertsDAL.RecordSafetyAlertLegacyActivityWhenWorkflowAllowed(
                            safetyAlertId, request, userId, orgId, authUser,
                            newWf,
                            legacyContext.WorkflowIdMap,
                            legacyContext.WorkFlowMap);

                        // Deletion runs only when the flag equals exactly 1. It removes the
                        // records listed in AssociatedModuleRecords.
                        if (request.DeleteAssociatedModuleRecord == 1)
                            safetyAlertsDAL.DeleteSafetyAlertAssociatedModuleRecords(
                                safetyAlertId, userId, request.AssociatedModuleRecords, orgId);

                        // The resolution summary comes from the row read after the update, and is
                        // an empty string when that row or field is null.
                        var reason = existing?.AlertResolutionSummary ?? string.Empty;
                        // Falls back to the default audience the same way create does.
                        var audience = request.NotificationAudience ?? DefaultNotificationAudience();

                        // Notification: creator
                        SafetyAlertsNotificationControl.WhenCreatorNotificationSettingsCheck(
                            request, existing?.AssignedTo ?? new List<int>(),
                            safetyAlertId, orgId, userId, reason, moduleId,
                            safetyAlertsDAL.GetSafetyAlertCreator(safetyAlertId, orgId),
                            oldState, oldAssignedUsers, isRetrospective);

                        // Notification: associated module record owners (if records changed)
                        if (request.AssociatedModuleRecords?.Count > 0)
                            SafetyAlertsNotificationControl.whenAssociatedRecordsAreAdded_TriggerEvents(
                                request.AssociatedModuleRecords, oldRecords,
                                orgId, safetyAlertId, userId, moduleId,
                                WorkflowModuleScope.Safety);

                        // Notification: new workflow state
                        SafetyAlertsNotificationControl.sendNotificationAction(
                            audience,
                            request.AssociatedModuleRecords,
                            request.AssignedTo ?? new List<int>(),
                            safetyAlertId, userId, orgId,
                            request.LocationId,
                            moduleId,
                            WorkflowModuleScope.Safety);
                    }
                    catch (Exception ex)
                    {
                        // Logged with the alert id. The caller already has its 200 response and
                        // never sees this error.
                        await _logger.Error(authUser, ex,
                            $"Failed to record Safety Alert legacy activity. SchemaId: {safetyAlertId}.");
                    }
                });

                // Returned once the synchronous writes succeed, whether or not the background
                // notifications later succeed.
                return new BaseResponse(StatusCodes.Status200OK,
                    "Safety alert updated successfully");
            }
            catch (Exception ex)
            {
                // The log message does not include the alert id.
                await _logger.Error(authUser, ex, $"An error occurred updateSafetyAlerts");
                // Returns a bare 500 for any exception thrown before the background task started.
                return new BaseResponse(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Builds the jsReport JSON for one alert. The caller supplies a delegate that returns the
        /// details response, and the first item of that response is mapped to a DTO. If no alert
        /// can be mapped, an object with an Error key is returned.
        /// </summary>
        private async Task<JObject> GetSafetyAlertsJsReportPayload(Func<Task<BaseResponse>> getDetails, int orgId = 0)
        {
            // The response object may be a typed SafetyAlertsResponseDto sequence or a dynamic
            // sequence. If it is neither, or the sequence is empty, null goes to MapResponseToDto.
            BaseResponse response = await getDetails();
            SafetyAlertsResponseDto alert = MapResponseToDto(
            (response.ResponseObject as IEnumerable<SafetyAlertsResponseDto>
            ?? response.ResponseObject as IEnumerable<dynamic>)?.FirstOrDefault());

            // A missing alert gives a JSON error object rather than an exception, so the report
            // still renders.
            if (alert == null)
                return new JObject { ["Error"] = "Safety Alert not found or access denied." };

            // All database reads are done here, before Task.Run. The delegate below only builds
            // JSON from values already loaded.
            var organisation = organisationDAL.GetOrganisation(orgId);
            // When the organisation has no custom name for module 24, "Safety Alert" is used.
            string customModuleName = DataBaseHelper.GetModuleCustomName(24, orgId) ?? "Safety Alert";
            JToken checksToken = InspectionV2JsReportPayloadBuilder.ToToken(alert.ActionChecks);
            // The state history JSON string is turned into a token further down for the base
            // payload.
            string transitionHistoryJson = safetyAlertsDAL.GetSafetyAlertsStateHistoryJsonById(alert.Id, orgId);
            string timeZone = preference.getOrganisationPreferences().SystemConfigurationSettings.OrganisationTimeZone;
            var moduleAssociationUserMap = DataBaseHelper.GetModuleAssociationUserMap(orgId);
            var moduleAssociationNameMap = DataBaseHelper.GetModuleAssociationNameMap(orgId);

            // A missing export row becomes an empty DBO, so the Legacy key is still present with
            // default values.
            SafetyAlertExportDBO exportData =
                safetyAlertsDAL.GetSafetyAlertExportData(alert.Id)
                ?? new SafetyAlertExportDBO();

            var associatedActionTrackers = safetyAlertsDAL
                .GetAssociatedActionTrackersForSafetyAlert(alert.Id, orgId);

            return await Task.Run(() =>
            {
                // Null strings are replaced with empty strings so templates never see null. For
                // example, two assignees named A and B give AssignedToName "A, B".
                JObject alertToken = new JObject
                {
                    ["Id"] = alert.Id,
                    ["Uid"] = alert.Uid ?? string.Empty,
                    ["OrganisationId"] = orgId,
                    ["OrganisationName"] = organisation.OrganisationName ?? string.Empty,
                    ["OrganisationBanner"] = organisation.OrganisationBanner ?? string.Empty,
                    ["SiteName"] = alert.LocationName ?? string.Empty,
                    ["CategoryId"] = alert.CategoryId,
                    ["CategoryName"] = alert.CategoryName ?? string.Empty,
                    ["StatusName"] = alert.AlertState ?? string.Empty,
                    ["RaisedByName"] = alert.ReportedByName ?? string.Empty,
                    ["AssignedToName"] = alert.AssignedTo != null
                        ? string.Join(", ", alert.AssignedTo.Select(a => a.UserName))
                        : string.Empty,
                    ["DueDate"] = alert.DueDate ?? string.Empty,
                    ["AlertTimestamp"] = alert.AlertTimestamp ?? string.Empty,
                    ["CreatedOn"] = alert.CreatedOn.ToString("o"),
                    ["ModifiedOn"] = alert.ModifiedOn.ToString("o"),
                    ["ModuleCustomName"] = customModuleName
                };

                // The section title is "Safety Alerts". The alert's ActionChecks text is turned
                // into a token twice: once as the checks token above, and once inline as a later
                // argument.
                JObject basePayload = JsReportNormaliser.BuildBasePayload(
                    "Safety Alerts",
                    alertToken,
                    checksToken,
                    InspectionV2JsReportPayloadBuilder.ToToken(transitionHistoryJson),
                    InspectionV2JsReportPayloadBuilder.ToToken(alert.ActionChecks),
                    timeZone,
                    moduleAssociationUserMap,
                    moduleAssociationNameMap);

                // The whole export DBO is serialised under Legacy, alongside the normalised
                // fields.
                basePayload["Legacy"] = JToken.FromObject(exportData);

                // Applies the associated action trackers first; then NormaliseMediaUrls runs over
                // the complete payload, including those tracker entries.
                JsReportPdfExportHelper.ApplyAssociatedActionTracker(basePayload, associatedActionTrackers);
                JsReportNormaliser.NormaliseMediaUrls(basePayload);

                return basePayload;
            });
        }

        /// <summary>
        /// Fills an orchestrator request for the "safety_alerts" entity, copying template, target
        /// and recipient policy from n. alert and oldChecks must not be null: the creator id and
        /// the old ActionChecks are read from them to resolve NotifyUserId.
        /// </summary>
        private static NotificationOrchestratorRequestDto BuildSafetyAlertTransitionNotificationRequest(
            int moduleId,
            int alertId,
            WorkflowTransitionNotificationDto n,
            Dictionary<string, string> contextParams,
            UpdateSafetyAlertRequestDto request,
            SafetyAlertsDbo alert,
            SafetyAlertChecksDbo oldChecks)
        {
            return new NotificationOrchestratorRequestDto
            {
                TemplateId = n.TemplateId,
                TargetType = n.TargetType,
                RecipientScopePolicy = n.RecipientScopePolicy,
                EntityType = "safety_alerts",
                ModuleId = moduleId,
                NotifyUserId =
                            EntityStateWorkflowHandler.ResolveNotifyUserId(
                                n,
                                alert.CreatedBy,
                                oldChecks.ActionChecks
                            ),
                NotifyRoleId = n.NotifyRoleId,
                NotifyDynamicActor = n.DynamicActorKey,
                EntityContext = new EntityContextDto
                {
                    Parameters = contextParams
                },
                ActorContext = request.ActorContext
            };
        }

        /// <summary>
        /// Returns one page of alerts as safetyAlert plus total_rows. Category limits from module
        /// 24's subscription table are applied to the SQL filter, and the scope is forced to
        /// Safety.
        /// </summary>
        public async Task<BaseResponse> safetyAlertsList(SafetyAlertListFilter filter, int orgId)
        {
            try
            {
                // The current user's id is used both in the SQL filter and when mapping each row.
                var currentUser = UsacUserHandler.GetCurrentUser();

                // A null filter becomes a default filter, so the scope and category assignments
                // below never hit null.
                filter = filter ?? new SafetyAlertListFilter();
                filter.scope = WorkflowModuleScope.Safety;

                // The category ids come from the server side and replace whatever the client sent.
                filter.arrUserCategoryIds = DataBaseHelper.GetUserCategoryIdsBySubscriptionTable(24);
                var filterSql = DataBaseHelper.CreateSafetyAlertFilterDataAction(
                    filter, currentUser.Id, orgId
                );

                // A null result is treated as an empty page, giving an empty safetyAlert array.
                var records = safetyAlertsDAL.safetyAlertsList(filterSql) ?? new List<SafetyAlertsDbo>();

                var responseList = new List<SafetyAlertsResponseDto>();
                // Each row triggers its own status lookup, so the number of status queries equals
                // the page size.
                foreach (var record in records)
                {
                    // The status name and action are worked out from the alert id and its
                    // CurrentState under the Safety scope.
                    var statusResult = DataBaseHelper.GetCurrentStatus(
                        record.AlertId,
                        record.CurrentState,
                        WorkflowModuleScope.Safety,
                        connObj.GetConnection()
                    );
                    // Must run before StatusName and StatusAction are read, so rows without a
                    // matched status get the default values.
                    statusResult.EvaluateDefaultStatus();

                    responseList.Add(SafetyAlertsMapper.MappResponse(
                        record,
                        currentUser.Id,
                        statusResult.StatusName,
                        statusResult.StatusAction
                    ));
                }

                // total_rows is computed by a separate call with the same filter and user, not
                // from the page length.
                var jObject = new JObject
                {
                    { "safetyAlert", JArray.FromObject(responseList) },
                    { "total_rows", GetSafetyAlertsTotalRows(filter, currentUser.Id, orgId) }
                };

                return new BaseResponse(StatusCodes.Status200OK, jObject);
            }
            catch (Exception ex)
            {
                // Logged with the page number. filter?.pageNo guards the case where the exception
                // came before filter was replaced.
                await _logger.Error(user, ex,
                    $"An error occurred listing safety alerts for orgId: {orgId}, pageNo: {filter?.pageNo}");
                return new BaseResponse(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Returns the data for a PDF export: organisation details, export fields, and a tree built
        /// from ActionChecks. When the alert is not found, it returns 200 with an Error object.
        /// </summary>
        public async Task<BaseResponse> safetyAlertsDownload(int alertId, int orgId)
        {
            try
            {
                // Reuses the get-by-id response, so the same access rules decide whether an alert
                // comes back.
                var response = await safetyAlertsGetById(alertId, orgId);
                var alert = MapResponseToDto(
                    (response.ResponseObject as IEnumerable<SafetyAlertsResponseDto>
                     ?? response.ResponseObject as IEnumerable<dynamic>)?.FirstOrDefault());

                if (alert != null)
                {
                    // The root tree stays empty when ActionChecks is blank.
                    var treeStructure = new NestedInspectionTreeDto { isRoot = true };
                    // Invalid JSON in ActionChecks makes JToken.Parse throw. The catch then turns
                    // that into a 500.
                    if (!string.IsNullOrWhiteSpace(alert.ActionChecks))
                    {
                        var dynamicModel = DynamicModelBuilder.Build(
                            JToken.Parse(alert.ActionChecks), "root", null, "Action Checks");
                        NestedSubInspectionBuilder.BuildNestedSubInspections(dynamicModel, treeStructure);
                    }

                    // Missing export data becomes an empty DBO, so exportData is always present in
                    // the result.
                    var exportData = safetyAlertsDAL.GetSafetyAlertExportData(alert.Id)
                                     ?? new SafetyAlertExportDBO();

                    var organisation = organisationDAL.GetOrganisation(orgId);

                    return await Task.Run(() =>
                    {
                        // A non-blank banner path is appended to the root domain URL and then
                        // converted to base64. A blank banner stays empty.
                        string bannerImage =
                            string.IsNullOrWhiteSpace(organisation.OrganisationBanner)
                                ? string.Empty
                                : AwsHelper.GetRootDomainUrl() + organisation.OrganisationBanner;

                        bannerImage = PdfDownloadHelper.ConvertImageToBase64(bannerImage);
                        // The name is URL-escaped. For example, "A & B" becomes "A%20%26%20B".
                        var organisationName = Uri.EscapeDataString(organisation.OrganisationName);
                        var preferences = preference.getOrganisationPreferences();

                        // Custom names fall back to "Safety Alert" and "Matrix" when the
                        // organisation has none.
                        var retVal = new
                        {
                            OrganisationId = orgId,
                            OrganisationName = organisationName,
                            OrganisationBanner = bannerImage,
                            LocationId = alert.LocationId,
                            LocationName = alert.LocationName,
                            ModuleCustomName = DataBaseHelper.GetModuleCustomName(24, orgId) ?? "Safety Alert",
                            ModuleCategoryCustomName = DataBaseHelper.GetFlexigroupCustomName(orgId) ?? "Matrix",
                            ModifiedTimezone = preferences
                                .SystemConfigurationSettings.OrganisationTimeZone,
                            exportData,
                            checksDynamic = treeStructure
                        };

                        var jresult = JObject.FromObject(retVal);
                        return new BaseResponse(StatusCodes.Status200OK, jresult);
                    });
                }

                // A missing alert gives status 200 with an Error key, not a 404.
                return new BaseResponse(StatusCodes.Status200OK,
                    new JObject { { "Error", "Data not found" } });
            }
            catch (Exception ex)
            {
                await _logger.Error(user, ex,
                    $"An error occurred getting safety alert export data for alertId: {alertId}");
                return new BaseResponse(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Deletes an alert and answers 204. Any exception becomes a 500.
        /// </summary>
        public async Task<BaseResponse> safetyAlertsDelete(int id, int orgId)
        {
            try
            {
                // The user id comes from the current user when one is set. Otherwise it comes from
                // the token's id claim.
                int userId = user != null
                    ? Convert.ToInt32(user.Id)
                    : TokenHelper.GetTokenIdClaimValue();

                // Runs before deleteSafetyAlerts. If it throws, the alert row is not deleted.
                DataBaseHelper.DeleteRequest(id, userId, orgId,
                    PagesEnum.safetyAlerts, SafetyAlertsEnum.deleteActivity);
                safetyAlertsDAL.deleteSafetyAlerts(id, userId, orgId);
                return new BaseResponse((int)HttpStatusCode.NoContent, "Deleted successfully");
            }
            catch (Exception ex)
            {
                await _logger.Error(user, ex,
                    $"An error occurred deleting safety alert: {id}");
                return new BaseResponse(StatusCodes.Status500InternalServerError);
            }
        }
    }
}

/*
 * Computes overdue day counts for a list of action trackers and exports one action tracker to a
 * PDF-style file. CalculateOverdueDaysAsync reads the organisation's preferences once: a
 * module-scoped stop-at-resolved flag, the time zone when that flag is on, and the final-state
 * names from the PageFlags JSON. It then walks each tracker's page checks for an expected due date
 * and writes OverDue. ExportActionTrackerPDFAsync loads the organisation, the tracker and its
 * related data into one ActionTrackerExportDbo. It tries the JsReport path with a lazily built
 * JSON payload and falls back to ActionTrackerPdfHelper. It then uploads the file and returns its
 * relative path.
 */
using AutoMapper;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class ActionTrackersBll : BaseBLL
    {
        /// <summary>
        /// Computes OverDue (days) for each tracker from the expected due date found in its page checks.
        /// Trackers in a final state get 0. With the StopOverdueAtResolvedDate preference the count
        /// ends at the resolved action; otherwise it runs until the current UTC date.
        /// </summary>
        private async Task CalculateOverdueDaysAsync(int orgId, int moduleId, List<ActionTrackersDbo> trackers)
        {
            // A null or empty list returns before any preference lookup, so nothing is read or
            // written.
            if (trackers == null || !trackers.Any()) return;

            // This is the UTC calendar date at midnight. It is compared against
            // expectedDueDate.Date, so both sides are whole days.
            DateTime orgCurrentDate = DateTime.UtcNow.Date;
            // Case-insensitive, so a tracker state of "closed" matches a configured "Closed". If
            // reading preferences fails, the set stays empty and no tracker is treated as final.
            var finalStateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool stopAtResolvedDate = false;
            // It stays null unless the stop-at-resolved flag is on, and EndDate receives that
            // null.
            Func<DateTime, DateTime> toOrgLocal = null;

            try
            {
                var prefs = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);

                if (prefs != null)
                    stopAtResolvedDate = Utils.GetModuleScopedBooleanFlagFromPageFlags(prefs, moduleId, "StopOverdueAtResolvedDate");
                if (stopAtResolvedDate)
                {
                    // The time zone is looked up only when the flag needs it.
                    string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                    toOrgLocal = utc => TimeConverter.LocalTime(utc, timeZone);
                }

                if (prefs != null && !string.IsNullOrWhiteSpace(prefs.PageFlags))
                {
                    // PageFlags must be a JSON array of objects, one settings object per module;
                    // the module's entry is the first one whose mimetoModuleId equals moduleId.
                    var list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(prefs.PageFlags);
                    if (list != null)
                    {
                        // Convert.ToInt32 throws on a non-numeric mimetoModuleId. The catch below
                        // then drops every final-state name but keeps the stopAtResolvedDate value
                        // that was already read.
                        var moduleSettings = list.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == moduleId);
                        if (moduleSettings != null && moduleSettings.ContainsKey("FinalStateNames"))
                        {
                            // Nested arrays in an object-typed dictionary come back from
                            // Newtonsoft as JArray. Any other shape, such as a comma-separated
                            // string, leaves the set empty.
                            if (moduleSettings["FinalStateNames"] is JArray arr)
                            {
                                foreach (var item in arr)
                                    finalStateNames.Add(item.ToString().Trim());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(CalculateOverdueDaysAsync));
            }

            // Each tracker has its own try block, so one malformed record is logged and the rest
            // are still processed. The failing tracker keeps whatever OverDue it had.
            foreach (var tracker in trackers)
            {
                try
                {
                    // The state is trimmed before lookup because the configured names were trimmed
                    // when added. A null or blank state is never final.
                    bool isFinalState = !string.IsNullOrWhiteSpace(tracker.ActionTrackerState) && finalStateNames.Contains(tracker.ActionTrackerState.Trim());

                    DateTime? expectedDueDate = null;
                    // The object cast lets the type pattern test the runtime value. If
                    // ListPageChecks is not a JArray, no due date is found and OverDue is left
                    // untouched.
                    if ((object)tracker.ListPageChecks is JArray pagesArr)
                    {
                        foreach (var pageObj in pagesArr.Children<JObject>())
                        {
                            // The first page that yields a parseable due date wins; later pages
                            // are not inspected.
                            if (expectedDueDate.HasValue) break;

                            // Property names are trimmed and compared case-insensitively against
                            // ExpectedDueDateKeys. Only the first matching property on a page is
                            // checked; if its value is not a parseable string, the loop moves to
                            // the next page.
                            var prop = pageObj.Properties().FirstOrDefault(p => ConstantsDBO.ExpectedDueDateKeys.Any(k => string.Equals(k, p.Name.Trim(), StringComparison.OrdinalIgnoreCase)));
                            if (prop != null && prop.Value.Type == JTokenType.String && DateTime.TryParse(prop.Value.ToString(), out var d))
                                expectedDueDate = d;
                        }
                    }

                    // Without an expected due date OverDue is not assigned at all, which differs
                    // from writing "0".
                    if (expectedDueDate.HasValue)
                    {
                        // EndDate is evaluated even for final-state trackers, although the result
                        // is then ignored for them.
                        DateTime endDate = ActionTrackerOverdue.EndDate(
                            orgCurrentDate,
                            stopAtResolvedDate,
                            tracker.ActionTrackerState,
                            tracker.ActionChecks,
                            toOrgLocal);
                        int overDueValue = 0;

                        // Example: a due date on day 10 with an end date on day 15 gives 15 - 10 =
                        // 5. An end date on or before day 10 leaves 0. The time of day on the due
                        // date is dropped by .Date, and the int cast truncates any fractional day.
                        if (!isFinalState)
                        {
                            if (endDate > expectedDueDate.Value.Date)
                                overDueValue = (int)((endDate - expectedDueDate.Value.Date).TotalDays);
                        }

                        // Stored as a string, so a final-state tracker with a due date shows "0".
                        tracker.OverDue = overDueValue.ToString();
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, null, nameof(CalculateOverdueDaysAsync));
                }
            }
        }

        /// <summary>
        /// Builds and stores the export for one tracker and returns a response. A missing
        /// organisation, a missing tracker or any thrown exception yields Error status with a
        /// message. Success returns only the relative file path.
        /// </summary>
        public async Task<BaseResponse> ExportActionTrackerPDFAsync(int orgId, int actionTrackerId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var orgBannerPath = organisation.OrganisationBanner ?? string.Empty;
                var orgName = organisation.OrganisationName;
                // The module id is resolved from the module name. It scopes the tracker lookup,
                // the departments query, the configured file extension, the renderer choice and
                // the associated-tracker lookup.
                int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Action Trackers");
                var actionTracker = await _actionTrackersRepo.GetActionTrackersDetailsByIdAsync(orgId, moduleId, actionTrackerId);

                if (actionTracker == null)
                {
                    response.Message = "Action tracker not found by given ID";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var timeZone = new OrganisationRepo(_connectionString).GetTimeZoneByOrgId(orgId);
                DateTime? actionTrackerTimestamp = null;

                // Assignees are loaded separately and overwrite whatever AssignedTo the details
                // query returned.
                actionTracker.AssignedTo = await _actionTrackersRepo.GetActionTrackerAssigneesAsync(actionTrackerId);

                var assignedToUsers = string.Empty;
                if (actionTracker.AssignedTo != null && actionTracker.AssignedTo.Any())
                {
                    // User names are joined with a bare comma; departments below are joined with
                    // comma and space.
                    assignedToUsers = string.Join(",", actionTracker.AssignedTo.Select(x => x.UserName));
                }

                // The history is kept as the JSON string the repository returns and is passed to
                // both renderers as-is.
                var transitionHistoryJson = await _actionTrackersRepo.GetActionTrackerTransitionHistoryAsync(actionTrackerId);
                actionTracker.Attachments = _actionTrackersRepo.GetActionTrackerAttachments(actionTrackerId, EntityType.ActionTrackers);

                int departmentModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Departments");
                var departments = _actionTrackersRepo.GetDepartmentsByActionTrackerIds(
                    orgId,
                    new List<int> { actionTrackerId },
                    moduleId,
                    departmentModuleId);
                // With no departments the join gives an empty string, not null.
                actionTracker.Departments = string.Join(", ", departments.Select(d => d.DepartmentName));

                // One export object feeds both the JsReport payload and the fallback helper, so a
                // field added here must be mapped in both places. Convert.ToDateTime turns a null
                // DueDate into DateTime.MinValue, and an unparseable string throws, ending in the
                // Error response.
                var exportData = new ActionTrackerExportDbo
                {
                    Details = new ActionTrackerDetailsDbo
                    {
                        ConfigChecks = actionTracker.Checks,
                        ActionTrackerType = actionTracker.CategoryName,
                        CategoryId = actionTracker.CategoryId,
                        OrganisationId = orgId,
                        SiteName = actionTracker.LocationName,
                        RaisedByName = actionTracker.ReportedByName,
                        StatusName = actionTracker.ActionTrackerState,
                        Uid = actionTracker.Uid,
                        CreatedOn = actionTracker.CreatedOn,
                        ModifiedOn = actionTracker.ModifiedOn,
                        ReportNo = actionTracker.Uid,
                        DateObservedIdentified = actionTrackerTimestamp,
                        Time = actionTrackerTimestamp.HasValue ? actionTrackerTimestamp.Value.ToString("HH:mm") : string.Empty,
                        ProjectSite = actionTracker.LocationName,
                        ActionTrackerId = actionTrackerId,
                        Priority = actionTracker.Priority,
                        DueDate = Convert.ToDateTime(actionTracker.DueDate),
                        AssignedToUsers = assignedToUsers,
                        Category = actionTracker.CategoryName,
                        Departments = actionTracker.Departments,
                        Attachments = actionTracker.Attachments?.Select(a => new ActionTrackerAttachmentDbo
                        {
                            Path = a.Path,
                            FileName = a.FileName,
                            AttachmentTypeName = a.AttachmentTypeName
                        }).ToList(),
                        UserIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksJson(actionTracker.Checks, _connectionString)
                    },
                    TransitionHistoryJson = transitionHistoryJson
                };

                // The same relative path is used for three things: the local file via MapPath, the
                // upload key, and the value returned to the caller.
                var exportsFolder = ConfigurationManager.AppSettings["ACTION_TRACKER_EXPORTS_FOLDER"];
                var extension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(_connectionString, orgId, moduleId, actionTracker.CategoryId);
                // A "/" in Uid is replaced with "_" so the identifier cannot add directory levels
                // to the file name.
                var relativePath = System.IO.Path.Combine(
                    exportsFolder,
                    JsReportPdfExportHelper.BuildExportFileName("TELMEVO_ActionTracker_", actionTracker.Uid.ToString().Replace("/", "_"), actionTracker.CategoryName, extension, timeZone));
                // HttpContext.Current is read here, before the first ConfigureAwait(false) await
                // in this method. The earlier awaits keep the request context.
                var filePath = HttpContext.Current.Server.MapPath(System.IO.Path.Combine("~", relativePath));
                var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksJson(actionTracker.Checks, _connectionString);
                // Missing checks become an empty JObject, so the association lookup always
                // receives an object.
                var checksToken = InspectionV2JsReportPayloadBuilder.ToToken(actionTracker.Checks) ?? new JObject();
                var moduleAssociationNameMap = await ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken).ConfigureAwait(false);
                var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(
                    _connectionString,
                    orgId,
                    actionTrackerId,
                    moduleId).ConfigureAwait(false);

                // Local function closing over exportData and the lookups above, handed to the
                // switch helper as a delegate so the helper decides whether to build the payload.
                // It does no asynchronous work, so it returns an already completed task.
                Task<JObject> BuildActionTrackerPayload()
                {
                    // Anonymous property names become JSON keys exactly as written, so renaming
                    // one changes the payload keys. The associated trackers and the module
                    // association map each appear under two keys.
                    var actionTrackerPayload = new
                    {
                        details = new
                        {
                            actionTrackerId = exportData.Details.ActionTrackerId,
                            uid = exportData.Details.Uid,
                            config_checks = exportData.Details.ConfigChecks,
                            action_tracker_type = exportData.Details.ActionTrackerType,
                            category_id = exportData.Details.CategoryId,
                            category = exportData.Details.Category,
                            createdOn = exportData.Details.CreatedOn,
                            modifiedOn = exportData.Details.ModifiedOn,
                            organisationId = exportData.Details.OrganisationId,
                            site_name = exportData.Details.SiteName,
                            raisedByName = exportData.Details.RaisedByName,
                            statusName = exportData.Details.StatusName,
                            reportNo = exportData.Details.ReportNo,
                            obj_date_and_time = exportData.Details.DateObservedIdentified,
                            time = exportData.Details.Time,
                            projectSite = exportData.Details.ProjectSite,
                            attachments = BuildAttachmentPayload(exportData.Details.Attachments),
                            priority = exportData.Details.Priority,
                            dueDate = exportData.Details.DueDate,
                            assignedToUsers = exportData.Details.AssignedToUsers,
                            departments = exportData.Details.Departments,
                            associatedActionTrackers,
                            associatedActionTracker = associatedActionTrackers,
                            user_id_name_map = InspectionV2JsReportPayloadBuilder.ToToken(exportData.Details.UserIdNameMap) ?? new JObject(),
                            module_association_name_map = InspectionV2JsReportPayloadBuilder.ToToken(moduleAssociationNameMap)
                                ?? new JObject()
                        },
                        module_association_name_map = InspectionV2JsReportPayloadBuilder.ToToken(moduleAssociationNameMap)
                            ?? new JObject(),
                        transition_history_json = exportData.TransitionHistoryJson
                    };
                    return Task.FromResult(JObject.FromObject(actionTrackerPayload));
                }

                // A false result means the JsReport route was not used or did not produce the
                // file, and the fallback below writes the same filePath. Info and error messages
                // from the helper go to this class's log under this method's name.
                var renderedViaJsReport = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    actionTracker.CategoryId,
                    BuildActionTrackerPayload,
                    filePath,
                    message => LogInfo(message, null, nameof(ExportActionTrackerPDFAsync)),
                    exception => LogError(exception, null, nameof(ExportActionTrackerPDFAsync))).ConfigureAwait(false);

                if (!renderedViaJsReport)
                {
                    await ActionTrackerPdfHelper.ExportActionTrackerPdfAsync(exportData, orgBannerPath, orgName, filePath, timeZone).ConfigureAwait(false);
                }

                // The upload runs after either renderer. If it throws, the catch below reports
                // Error even though the local file was written.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };
                response.Status = ResponseStatus.Success;
                response.Message = "Action tracker exported successfully.";
            }
            catch (Exception ex)
            {
                // The caller gets only a generic message; the exception details are logged.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ExportActionTrackerPDFAsync));
            }

            return response;
        }
    }
}

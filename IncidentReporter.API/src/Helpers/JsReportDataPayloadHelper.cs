/*
 * Builds the JSON payloads the report renderer receives for safety alerts, one for a single
 * alert's PDF and one for the alert list. The single-alert path flattens the alert details and
 * organisation into a metadata object and passes it, with the checks, transition history and name
 * maps, to JsReportNormaliser.BuildBasePayload. It then adds the linked action trackers and
 * normalises media URLs on the result. The list path wraps the records and list metadata through
 * JsReportListExportHelper. Neither method awaits anything, so both return already-completed
 * tasks.
 */
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// The data the report service renders a safety alert from (one alert's PDF, the alert list), in the shape the
    /// other modules' payloads take: JsReportNormaliser's base payload for one record, JsReportListExportHelper's list
    /// payload for a list.
    /// </summary>
    public static class JsReportDataPayloadHelper
    {
        /// <summary>
        /// Missing inputs never leave a key out of metadata: absent strings become empty strings,
        /// so the template always finds every key.
        /// </summary>
        public static Task<JObject> BuildSafetyAlertPayloadAsync(
            JToken checksToken,
            string checksJson,
            string configChecks,
            Dictionary<int, Dictionary<int, string>> moduleAssociationNameMap,
            OrganisationDBO organisation,
            SafetyAlertExportDBO exportData,
            List<ActionTrackerLinkedDbo> associatedActionTrackers,
            int categoryId,
            string transitionHistoryJson)
        {
            // A null export or null Details falls back to an empty SafetyAlertDetailsDBO, so the
            // fields below take default values instead of throwing.
            var details = exportData?.Details ?? new SafetyAlertDetailsDBO();
            // OrganisationId prefers the passed organisation over the one stored on the alert.
            // Optional dates are written in round-trip "o" format, or as an empty string when
            // absent. CreatedOn and ModifiedOn are always written.
            var metadata = new JObject
            {
                ["Id"] = details.AlertId,
                ["Uid"] = details.ReportNo ?? string.Empty,
                ["OrganisationId"] = organisation?.Id ?? details.OrganisationId,
                ["OrganisationName"] = organisation?.OrganisationName ?? string.Empty,
                ["OrganisationBanner"] = organisation?.OrganisationBanner ?? string.Empty,
                ["SiteName"] = details.SiteName ?? string.Empty,
                ["CategoryId"] = categoryId,
                ["CategoryName"] = details.SafetyAlertType ?? string.Empty,
                ["StatusName"] = details.StatusName ?? string.Empty,
                ["RaisedByName"] = details.RaisedByName ?? string.Empty,
                ["AssignedToName"] = details.AssignedToName ?? string.Empty,
                ["DateObservedIdentified"] = details.DateObservedIdentified?.ToString("o") ?? string.Empty,
                ["DueDate"] = details.DueDate?.ToString("o") ?? string.Empty,
                ["ResolvedOn"] = details.ResolvedOn?.ToString("o") ?? string.Empty,
                ["CreatedOn"] = details.CreatedOn.ToString("o"),
                ["ModifiedOn"] = details.ModifiedOn.ToString("o")
            };

            // An already-parsed checks token wins. Otherwise checksJson is parsed, and
            // configChecks is used only when checksJson is null, so an empty string is still
            // passed on. An empty object is used when parsing yields null.
            var checks = checksToken ?? InspectionV2JsReportPayloadBuilder.ToToken(checksJson ?? configChecks) ?? new JObject();
            // Alerts pass no action checks. The time zone is the organisation's configured code
            // and is null when there is no organisation or timezone.
            var payload = JsReportNormaliser.BuildBasePayload(
                "Safety Alerts",
                metadata: metadata,
                checksToken: checks,
                transitionHistoryToken: InspectionV2JsReportPayloadBuilder.ToToken(transitionHistoryJson),
                actionChecksToken: null,
                timeZone: organisation?.TimezoneDBO?.TimezoneCode,
                userIdNameMap: details.UserIdNameMap ?? new Dictionary<int, string>(),
                associationNameMapByModuleId: moduleAssociationNameMap);

            // Media URLs are normalised last, over the finished payload, which already includes
            // the tracker data.
            JsReportPdfExportHelper.ApplyAssociatedActionTracker(payload, associatedActionTrackers);
            JsReportNormaliser.NormaliseMediaUrls(payload);
            return Task.FromResult(payload);
        }

        /// <summary>
        /// The records arrive as already-shaped JSON rows and are passed through untouched.
        /// </summary>
        public static Task<JObject> BuildSafetyAlertListPayloadAsync(
            SafetyAlertListFilter filter,
            DateTime orgDateTime,
            string timeZoneId,
            OrganisationDBO organisation,
            JArray records)
        {
            // GeneratedOn prints orgDateTime as given, in a 12-hour day-month-year format with
            // AM/PM. OrganisationId is 0 without an organisation, and TotalRecords is 0 for null
            // records. SelectedColumns is an empty array when the filter names no columns.
            var metadata = new JObject
            {
                ["OrganisationId"] = organisation?.Id ?? 0,
                ["OrganisationName"] = organisation?.OrganisationName ?? string.Empty,
                ["OrganisationBanner"] = organisation?.OrganisationBanner ?? string.Empty,
                ["TimeZone"] = timeZoneId ?? string.Empty,
                ["GeneratedOn"] = orgDateTime.ToString("dd-MMM-yyyy hh:mm tt"),
                ["TotalRecords"] = records?.Count ?? 0,
                ["SelectedColumns"] = filter?.Columns != null ? JArray.FromObject(filter.Columns) : new JArray()
            };

            // Null records become an empty array, matching the TotalRecords of 0 above.
            var payload = JsReportListExportHelper.BuildListPayload("Safety Alerts", metadata, records ?? new JArray());
            JsReportNormaliser.NormaliseMediaUrls(payload);
            return Task.FromResult(payload);
        }
    }
}

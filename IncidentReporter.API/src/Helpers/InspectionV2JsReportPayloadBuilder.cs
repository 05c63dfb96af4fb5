/*
 * Builds the JSON payload for an Inspection V2 PDF render. BuildPayload puts the inspection's
 * scalar fields into a root object and hands it, with token forms of checks, transition history
 * and action checks, to JsReportNormaliser.BuildBasePayload. It then attaches linked action
 * trackers and list-page checks, and runs media URL normalisation last. ToToken turns loosely
 * typed inputs into Json.NET tokens. FormatDateTime produces the display strings for dates.
 */
using System;
using System.Collections.Generic;
using IncidentReporter.DAL.Models.DTOs.InspectionV2;

namespace IncidentReporter.API.Helpers
{
    public static class InspectionV2JsReportPayloadBuilder
    {
        public static Newtonsoft.Json.Linq.JObject BuildPayload(
            InspectionV2ResponseDto inspection,
            string organisationName,
            string organisationBanner,
            string timeZone,
            object transitionHistory,
            Dictionary<int, Dictionary<int, string>> associationNameMapByModuleId)
        {
            // A null inspection yields an empty object rather than an exception, so the renderer
            // receives a payload with no properties.
            if (inspection == null)
            {
                return new Newtonsoft.Json.Linq.JObject();
            }

            // Null strings become empty strings so the template never sees missing text. Each date
            // appears twice, as a round-trip "o" timestamp and as a formatted local display
            // string.
            var rootObject = new Newtonsoft.Json.Linq.JObject
            {
                ["Id"] = inspection.Id,
                ["Uid"] = inspection.Uid ?? string.Empty,
                ["OrganisationId"] = inspection.OrganisationId,
                ["OrganisationName"] = organisationName ?? string.Empty,
                ["OrganisationBanner"] = organisationBanner ?? string.Empty,
                ["SiteId"] = inspection.SiteId,
                ["SiteName"] = inspection.SiteName ?? string.Empty,
                ["CategoryId"] = inspection.CategoryId,
                ["CategoryName"] = inspection.CategoryName ?? string.Empty,
                ["InitiatedBy"] = inspection.InitiatedBy,
                ["InitiatedByName"] = inspection.InitiatedByName ?? string.Empty,
                ["InspectionStatusId"] = inspection.InspectionStatusId,
                ["InspectionStatusName"] = inspection.InspectionStatusName ?? string.Empty,
                ["CreatedOn"] = inspection.CreatedOn.ToString("o"),
                ["CreatedOnDisplay"] = FormatDateTime(inspection.CreatedOn, timeZone),
                ["ModifiedOn"] = inspection.ModifiedOn.ToString("o"),
                ["ModifiedOnDisplay"] = FormatDateTime(inspection.ModifiedOn, timeZone)
            };

            var normalized = JsReportNormaliser.BuildBasePayload(
                "Inspection V2",
                rootObject,
                ToToken(inspection.Checks),
                ToToken(transitionHistory),
                ToToken(inspection.ActionChecks),
                timeZone,
                inspection.UserIdNameMap,
                associationNameMapByModuleId);

            JsReportPdfExportHelper.ApplyAssociatedActionTracker(normalized, inspection.LinkedActionTrackers);
            // Falls back to an empty object when ToToken returns null, so ListPageChecks is always
            // present in the payload.
            normalized["ListPageChecks"] = ToToken(inspection.ListPageChecks) ?? new Newtonsoft.Json.Linq.JObject();

            // Runs after ListPageChecks is attached, so that property is already part of the
            // object it receives.
            JsReportNormaliser.NormaliseMediaUrls(normalized);

            return normalized;
        }

        /// <summary>
        /// Returns null for null input or a failed serialisation, and callers above must allow for
        /// that.
        /// </summary>
        public static Newtonsoft.Json.Linq.JToken ToToken(object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is Newtonsoft.Json.Linq.JToken existingToken)
            {
                // Deep-cloning means later changes to the payload, such as media normalisation, do
                // not alter the caller's token.
                return existingToken.DeepClone();
            }

            // A non-blank string is tried as raw JSON first. Text that does not parse, such as
            // "abc", is kept as a plain string value. A whitespace-only string skips this branch
            // and goes through FromObject.
            if (value is string rawJson && !string.IsNullOrWhiteSpace(rawJson))
            {
                try
                {
                    return Newtonsoft.Json.Linq.JToken.Parse(rawJson);
                }
                catch
                {
                    return new Newtonsoft.Json.Linq.JValue(rawJson);
                }
            }

            try
            {
                return Newtonsoft.Json.Linq.JToken.FromObject(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the DATE_FORMAT app setting when present, else a 12-hour default.
        /// </summary>
        private static string FormatDateTime(DateTime? value, string timeZone)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }

            try
            {
                var localDateTime = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(value.Value, timeZone);
                var dateFormat = System.Configuration.ConfigurationManager.AppSettings["DATE_FORMAT"] ?? "dd-MMM-yyyy hh:mm:ss tt";
                return localDateTime.ToString(dateFormat);
            }
            catch
            {
                var dateFormat = System.Configuration.ConfigurationManager.AppSettings["DATE_FORMAT"] ?? "dd-MMM-yyyy hh:mm:ss tt";
                return value.Value.ToString(dateFormat);
            }
        }
    }
}

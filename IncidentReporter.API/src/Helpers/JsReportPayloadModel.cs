using System.Collections.Generic;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// The data a record's report template renders, built step by step (JsReportPayloadModelHelper's
    /// Add* steps) in the shape of JsReportNormaliser.BuildBasePayload: Module, Metadata (the
    /// organisation and the record's named values), Checks, TransitionHistory, ActionChecks and
    /// AssociatedActionTracker.
    /// </summary>
    public class JsReportPayloadModel : JObject
    {
        public JsReportPayloadModel()
        {
            this["Metadata"] = new JObject();
            this["Checks"] = new JObject();
            this["TransitionHistory"] = new JArray();
            this["ActionChecks"] = new JObject();
        }
    }

    public static class JsReportPayloadModelHelper
    {
        private static JObject Metadata(JObject payload)
        {
            if (!(payload["Metadata"] is JObject metadata))
            {
                metadata = new JObject();
                payload["Metadata"] = metadata;
            }
            return metadata;
        }

        public static JObject AddOrganizationDetails(this JObject payload, string organisationName, string organisationBanner)
        {
            var metadata = Metadata(payload);
            metadata["OrganisationName"] = organisationName ?? string.Empty;
            metadata["OrganisationBanner"] = organisationBanner ?? string.Empty;
            return payload;
        }

        public static JObject AddNameValue(this JObject payload, string name, string value)
        {
            Metadata(payload)[name] = value ?? string.Empty;
            return payload;
        }

        /// <summary>
        /// The record's form answers as they are stored; they are normalised for the template when
        /// the association maps are added (the user and record names their values point at).
        /// </summary>
        public static JObject AddChecks(this JObject payload, JToken checks)
        {
            payload["Checks"] = checks?.DeepClone() ?? new JObject();
            return payload;
        }

        /// <summary>
        /// The transition history rows as the template reads them (TransitionedAtDisplay in the
        /// organisation's time zone).
        /// </summary>
        public static JArray ConvertJsonToModuleTransitionModels(string transitionHistoryJson, string timeZone)
        {
            return JsReportNormaliser.NormaliseTransitionHistory(InspectionV2JsReportPayloadBuilder.ToToken(transitionHistoryJson), timeZone);
        }

        public static JObject AddTransitionHistory(this JObject payload, JArray transitionHistory)
        {
            payload["TransitionHistory"] = transitionHistory ?? new JArray();
            return payload;
        }

        public static JObject AddModuleAssociationMaps(this JObject payload, Dictionary<int, string> userIdNameMap, Dictionary<int, Dictionary<int, string>> associationNameMapByModuleId)
        {
            payload["Checks"] = JsReportNormaliser.NormaliseChecks(payload["Checks"], "UTC", userIdNameMap, associationNameMapByModuleId);
            return payload;
        }

        /// <summary>
        /// Marks the payload for the permit layout, where the template lays the permit's sections
        /// out as one permit form.
        /// </summary>
        public static JObject AddUnifiedPermitLayout(this JObject payload)
        {
            payload["Layout"] = "UnifiedPermit";
            return payload;
        }

        public static JObject AddActionTrackerAssociationCards(this JObject payload, List<ActionTrackerLinkedDbo> associatedActionTrackers)
        {
            JsReportPdfExportHelper.ApplyAssociatedActionTracker(payload, associatedActionTrackers);
            JsReportNormaliser.NormaliseMediaUrls(payload);
            return payload;
        }
    }
}

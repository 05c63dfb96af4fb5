/*
 * Produces an action-tracker PDF for one organisation. The method loads the tracker and
 * organisation, then gathers its inputs: action checks, transition history, linked action trackers
 * with signer names, a time zone and attachment records. These go into a JObject payload that is
 * normalised, has remote resources inlined, is compiled to HTML and is rendered to PDF bytes. The
 * result is returned as base64 in a BaseResponse, together with the payload's top-level keys.
 */
using AutoMapper;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Constants;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Hosting;
using System.Web.Http;
using System.Web.Http.Results;

namespace IncidentReporter.API.BLL
{
    public class ActionTrackersBll : BaseBLL
    {
        /// <summary>
        /// Builds the action-tracker PDF through JsReport.
        /// </summary>
        public async Task<BaseResponse> GeneratePdfWithJsReport(int actionTrackerId, int orgId, string timezone)
        {
            var response = new BaseResponse();

            // The lookup is scoped to orgId, so a tracker from another organisation is treated as
            // missing and triggers the exception below.
            var actionTracker = await Repository.GetActionTrackerById(actionTrackerId, orgId);
            if (actionTracker == null)
            {
                throw new RentaVioNullValueException($"ActionTracker ID: {actionTrackerId} is incorrect || does not exist.");
            }

            var organisation = await Repository.GetOrganisationOverView(orgId);

            // checksToken may be a str or JToken depending on which repository path built the DTO.
            JToken checksToken = actionTracker.ActionChecks switch
            {
                JToken t => t,
                string s when !string.IsNullOrWhiteSpace(s) => JToken.Parse(s),
                _ => null
            };

            string assignedToUsers = string.Empty;
            string transitionHistoryJson = actionTracker.TransitionHistoryJson;
            // History is fetched only when the DTO lacks it, and assignedToUsers is filled only on
            // that path. When the DTO already carries history, "AssignedToUsers" stays empty.
            if (string.IsNullOrEmpty(transitionHistoryJson))
            {
                var transitionResponse = await TransitonHistoryBll.GetTransition(orgId, actionTrackerId, ModuleTypeEnum.ActionTracker);
                if (transitionResponse is OkNegotiatedContentResult<TransitionHistoryResponse> transition)
                {
                    // A null CurrentAssignedTo gives an empty string rather than an error.
                    assignedToUsers = string.Join(", ", transition.Content.CurrentAssignedTo?.Select(x => x.FullName) ?? new List<string>());
                    transitionHistoryJson = Newtonsoft.Json.JsonConvert.SerializeObject(transition.Content);
                }
            }

            var userIdNameMap = new Dictionary<int, string>();
            // Name lookup tables keyed by module type. Only the ActionTracker table is filled
            // here; the others go to the normaliser empty.
            var moduleAssociationNameMap = new Dictionary<int, Dictionary<int, string>>
            {
                { (int)ModuleTypeEnum.Inspection, new Dictionary<int, string>() },
                { (int)ModuleTypeEnum.Exemption, new Dictionary<int, string>() },
                { (int)ModuleTypeEnum.ActionTracker, new Dictionary<int, string>() },
                { (int)ModuleTypeEnum.Site, new Dictionary<int, string>() }
            };
            var reportType = InspectionV2TemplateSource.ActionTracker.ToString();

            // Linked action trackers are found from the references inside the checks token, which
            // may be null.
            var drilled = await ModuleNameResolverBll.DrillRelatedActionTrackers(Repository, orgId, checksToken);
            List<ActionTrackerLinkedDbo> associatedActionTrackers = drilled.associations?.ActionTrackers;
            if (associatedActionTrackers != null)
            {
                // Signer ids of the linked trackers are resolved into userIdNameMap so signed-by
                // stamps can show names.
                UserResolverBll.CollectActionStamps(userIdNameMap, associatedActionTrackers, a => a.SignedById);
                if (moduleAssociationNameMap.TryGetValue((int)ModuleTypeEnum.ActionTracker, out var atIdMap))
                {
                    // Maps each linked tracker id to its title; a repeated id keeps the last title
                    // seen.
                    foreach (var a in associatedActionTrackers) atIdMap[a.ActionTrackerId] = a.Title;
                }
            }

            var orgTimeZoneToken = organisation.AdditionalProperties != null
                ? JToken.Parse(organisation.AdditionalProperties).SelectToken("TimeZone")?.ToString()
                : null;
            // Precedence: the explicit parameter, then the organisation's "TimeZone" setting, then
            // the fixed fallback.
            var timeZone = timezone ?? orgTimeZoneToken ?? "India Standard Time";

            // Null fields are defaulted: Id 0, EntityType ActionTracker, EntityId this tracker,
            // Created DateTime.MinValue and CreatedBy 0. These records are used only as context
            // for inlining.
            var attachments = actionTracker.Attachments != null
                ? actionTracker.Attachments.Select(a => new ActionTrackerAttachmentDbo
                {
                    Id = a.Id ?? 0,
                    AttachmentTypeName = a.AttachmentTypeName,
                    Path = a.Path,
                    EntityType = a.EntityType ?? EntityType.ActionTracker,
                    EntityId = a.EntityId ?? actionTrackerId,
                    Created = a.Created ?? default(DateTime),
                    CreatedBy = a.CreatedBy ?? 0,
                    FileName = a.FileName
                }).ToList()
                : new List<ActionTrackerAttachmentDbo>();

            // The payload is built synchronously and wrapped in Task.FromResult; it is awaited
            // immediately below.
            Func<Task<JObject>> buildPayload = () =>
            {
                var basePayload = new JObject
                {
                    ["Id"] = actionTrackerId,
                    ["Uid"] = actionTracker.Uid ?? string.Empty,
                    ["OrganisationId"] = orgId,
                    ["OrganisationName"] = organisation.OrganisationName ?? string.Empty,
                    ["OrganisationBanner"] = organisation.OrganisationBanner ?? string.Empty,
                    ["SiteName"] = actionTracker.LocationName ?? string.Empty,
                    ["CategoryId"] = actionTracker.CategoryId,
                    ["CategoryName"] = actionTracker.CategoryName ?? string.Empty,
                    ["StatusName"] = actionTracker.ActionTrackerState ?? string.Empty,
                    ["CreatedOn"] = actionTracker.CreatedOn.ToString("o"),
                    ["ModifiedOn"] = actionTracker.ModifiedOn.ToString("o"),
                    ["DueDate"] = actionTracker.DueDate.HasValue ? actionTracker.DueDate.Value.ToString("o") : string.Empty,
                    ["Priority"] = actionTracker.Priority.ToString(),
                    ["RaisedByName"] = actionTracker.ReportedByName ?? string.Empty,
                    ["AssignedToUsers"] = assignedToUsers ?? string.Empty,
                    ["Department"] = actionTracker.Departments ?? string.Empty,
                    ["Description"] = actionTracker.Description ?? string.Empty,
                    ["Attachments"] = actionTracker.Attachments != null
                        ? JArray.FromObject(actionTracker.Attachments.Select(a => new
                        {
                            attachmentTypeName = a.AttachmentTypeName,
                            path = a.Path,
                            fileName = a.FileName
                        }))
                        : new JArray()
                };

                // The raw ActionChecks are passed in both as the parsed checksToken and again
                // through ToToken, together with the history and the maps built above.
                var payload = JsReportNormaliser.BuildBasePayload(
                    "Action Trackers",
                    basePayload,
                    checksToken,
                    InspectionV2JsReportPayloadBuilder.ToToken(transitionHistoryJson),
                    InspectionV2JsReportPayloadBuilder.ToToken(actionTracker.ActionChecks),
                    timeZone,
                    userIdNameMap,
                    moduleAssociationNameMap);
                // Linked trackers are added before media URLs are normalised, so their URLs are
                // normalised too.
                JsReportPdfExportHelper.ApplyAssociatedActionTracker(payload, associatedActionTrackers);
                JsReportNormaliser.NormaliseMediaUrls(payload);
                return Task.FromResult(payload);
            };

            var reportData = await buildPayload();
            // Remote resources are inlined after normalisation, using the attachment records built
            // above as context.
            reportData = await JsReportHttpResourceDownloader.InlineAllAsync(reportData, new JsReportHttpResourceDownloader.Context { EventAttachments = attachments });

            // The template is chosen by reportType, the name of the ActionTracker enum member.
            var html = InspectionV2TemplateCompiler.RenderPdfTemplate(reportData, reportType, null);
            var pdfBytes = await JsReportPdfClient.RenderPdfAsync(html, reportType);

            response.Status = true;
            response.Message = "Action tracker PDF generated.";
            response.Object = new
            {
                fileName = JsReportPdfExportHelper.BuildFileName(actionTracker.Uid),
                mimeType = "application/pdf",
                base64 = Convert.ToBase64String(pdfBytes),
                dataKeys = reportData.Properties().Select(property => property.Name).ToArray()
            };
            return response;
        }
    }
}

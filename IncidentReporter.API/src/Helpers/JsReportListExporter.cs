/*
 * Exports a module's list page through jsReport. A caller fills a JsReportListExportRequest and
 * calls TryExportAsync. That method resolves the output path from the configured file extension
 * and passes a payload-building delegate to PdfExportSwitchHelper. When rendering succeeds, it
 * uploads the file to S3. BuildPayloadAsync loads the organisation, the module's custom name and
 * the checks for all requested records. It lets the caller's BuildRecords turn them into record
 * rows, then adds metadata and any extra payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    public sealed class JsReportListExportRequest
    {
        public string ConnectionString { get; set; }
        public int OrgId { get; set; }
        public int ModuleId { get; set; }
        public string ModuleKey { get; set; }
        public DAL.Models.OrganisationDBO Organisation { get; set; }
        public string TimeZoneId { get; set; }
        public DateTime OrgDateTime { get; set; }
        public string DateTimeFormat { get; set; }
        public string ExportsFolder { get; set; }
        public string FileName { get; set; }
        public IEnumerable<string> SelectedColumns { get; set; }
        public ModuleChecksTable ChecksTable { get; set; }
        public IEnumerable<int> RecordIds { get; set; }
        /// <summary>
        /// Receives the checks JSON keyed by record id and must return the record rows. Its Count
        /// becomes TotalRecords.
        /// </summary>
        public Func<IDictionary<int, string>, JArray> BuildRecords { get; set; }
        public JObject ExtraPayload { get; set; }
        public Action<Exception> LogError { get; set; }
    }

    public static class JsReportListExporter
    {
        public static async Task<BaseResponse> TryExportAsync(JsReportListExportRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Captured before the first await. Continuations after ConfigureAwait(false) may run
            // where HttpContext.Current is null, yet MapPath needs the context afterwards.
            var httpContext = System.Web.HttpContext.Current;

            string configuredExtension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(
                request.ConnectionString,
                request.OrgId,
                request.ModuleId,
                0).ConfigureAwait(false);

            var fileExtension = configuredExtension;
            // For example, ExportsFolder "Exports", FileName "SiteList" and an extension of ".pdf"
            // give "Exports\SiteList.pdf". That relative path is also the S3 key and the returned
            // FilePath.
            string relativePath = Path.Combine(request.ExportsFolder, $"{request.FileName}{fileExtension}");
            string filePath = httpContext.Server.MapPath("~/" + relativePath);

            // Payload construction is passed as a delegate, so the database reads in
            // BuildPayloadAsync happen only if the helper invokes it.
            bool rendered = await PdfExportSwitchHelper.TryRenderListViaJsReportAsync(
                request.ConnectionString,
                request.OrgId,
                request.ModuleId,
                () => BuildPayloadAsync(request),
                filePath,
                logInfo: null,
                logError: request.LogError).ConfigureAwait(false);

            if (!rendered)
            {
                // Null, rather than an error response, signals that no file was rendered.
                return null;
            }

            AttachmentsHelper.UploadFileToS3(filePath, relativePath);

            return new BaseResponse(ResponseStatus.Success)
            {
                Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                }
            };
        }

        private static async Task<JObject> BuildPayloadAsync(JsReportListExportRequest request)
        {
            // A preloaded organisation avoids a repository call; a null lookup result only empties
            // the name and banner.
            var organisation = request.Organisation ?? await new OrganisationRepo(request.ConnectionString)
                .GetOrgById(request.OrgId)
                .ConfigureAwait(false);

            var taltetorRepo = new TaltetorRepo(request.ConnectionString);
            string moduleDisplayName = taltetorRepo.GetCustomNameForModuleByModuleName(request.OrgId, request.ModuleKey);
            if (string.IsNullOrWhiteSpace(moduleDisplayName))
            {
                // Falls back to the module key when the organisation has no custom name.
                moduleDisplayName = request.ModuleKey;
            }

            var checksRepo = new ModuleChecksRepo(request.ConnectionString);
            // Checks for every requested record are fetched in one call, keyed by record id, so
            // BuildRecords can look them up per row.
            IDictionary<int, string> checksByRecordId = await checksRepo
                .GetChecksByRecordIdsAsync(request.OrgId, request.ChecksTable, request.RecordIds)
                .ConfigureAwait(false);

            JArray records = request.BuildRecords(checksByRecordId);

            var metadata = new JObject
            {
                ["OrganisationId"] = request.OrgId,
                ["OrganisationName"] = organisation?.OrganisationName ?? string.Empty,
                ["OrganisationBanner"] = organisation?.OrganisationBanner ?? string.Empty,
                ["ModuleCustomName"] = moduleDisplayName ?? string.Empty,
                ["TimeZone"] = request.TimeZoneId ?? string.Empty,
                ["GeneratedOn"] = request.OrgDateTime.ToString(request.DateTimeFormat ?? "dd-MMM-yyyy hh:mm tt"),
                ["TotalRecords"] = records.Count,
                ["SelectedColumns"] = JArray.FromObject((request.SelectedColumns ?? Enumerable.Empty<string>()).ToList())
            };

            var payload = JsReportListExportHelper.BuildListPayload(request.ModuleKey, metadata, records);
            if (request.ExtraPayload != null)
            {
                // Json.NET's default merge recurses into objects, replaces scalar values and
                // concatenates arrays. Extra "Metadata" or "Records" content is therefore combined
                // with, not substituted for, the built values.
                payload.Merge(request.ExtraPayload);
            }

            // Normalise media paths for every module at once.
            JsReportNormaliser.NormaliseMediaUrls(payload);

            return payload;
        }
    }
}

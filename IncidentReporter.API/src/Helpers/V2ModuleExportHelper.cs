using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Shared, static helpers for the export handlers in the V2 module hierarchy.
    /// </summary>
    public static class V2ModuleExportHelper
    {
        #region Generic helpers

        /// <summary>
        /// Returns the export folder configured for the given export family (for example
        /// CSV_EXPORTS_FOLDER), falling back to the supplied default when the key is absent.
        /// </summary>
        public static string GetExportsFolder(string configKey, string defaultFolder)
        {
            // Only a missing key falls back; an empty configured value is returned as is.
            return ConfigurationManager.AppSettings[configKey] ?? defaultFolder;
        }

        /// <summary>
        /// Creates the directory containing the supplied file path when it does not yet exist.
        /// </summary>
        public static void EnsureDirectoryExists(string filePath)
        {
            string directoryPath = Path.GetDirectoryName(filePath);

            // A null directory, as for a root path, makes Directory.Exists false and
            // CreateDirectory throw.
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);
        }

        /// <summary>
        /// Prepares the caller-supplied filter for a module export in one place:
        /// fills in the accessible site ids when none were supplied, resolves the requested
        /// category ids and disables pagination so every matching record is exported.
        /// </summary>
        public static TFilter PrepareExportFilter<TFilter>(
            TFilter filter,
            Func<List<int>> getAccessibleSiteIds,
            Func<List<int>, List<int>> resolveCategoryIds)
            where TFilter : IV2ModuleExportFilter
        {
            // Only a null or empty list is replaced; a non-empty caller list is kept as is and not
            // intersected with accessible sites.
            if (filter.SiteIds == null || !filter.SiteIds.Any())
                filter.SiteIds = getAccessibleSiteIds();

            // Category ids are always passed through the resolver, even when null, so the resolver
            // decides what a null request means.
            filter.CategoryIds = resolveCategoryIds(filter.CategoryIds);

            // Exports always cover the full filtered result set.
            filter.PageNumber = null;
            filter.PageLimit = null;

            return filter;
        }

        /// <summary>
        /// Resolves the Department associated-module names into a comma-separated string
        /// of distinct record names.
        /// </summary>
        public static string ResolveDepartment(List<AssociatedModuleRecordDto> associatedModules)
        {
            if (associatedModules == null || !associatedModules.Any())
                return string.Empty;

            // Both the plural and singular module names are matched; duplicate record names
            // collapse, so two rows for "Safety" yield "Safety" once.
            return string.Join(", ", associatedModules
                .Where(am => am.ModuleName == "Departments" || am.ModuleName == "Department")
                .Select(am => am.RecordName)
                .Distinct());
        }

        /// <summary>
        /// Parses the V2 module checks value into a JSON token. Empty and invalid payloads
        /// normalise to an empty JSON object.
        /// </summary>
        public static JToken ParseChecksToken(object checks)
        {
            string checksJson = checks?.ToString();

            if (string.IsNullOrWhiteSpace(checksJson))
                return new JObject();

            try
            {
                // A literal "null" payload deserialises to null and is mapped to an empty object,
                // keeping the return value non-null.
                return JsonConvert.DeserializeObject<JToken>(checksJson) ?? new JObject();
            }
            catch (JsonException)
            {
                // Only JSON errors are swallowed; any other exception still propagates.
                return new JObject();
            }
        }

        /// <summary>
        /// Writes the exported DataTable to disk as CSV, uploads it to S3 and returns the
        /// relative S3 path.
        /// </summary>
        public static string SaveCsvAndUpload(DataTable dataTable, string fileNamePrefix, string exportsFolder, string timeZone)
        {
            string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];

            // The timestamp uses the caller's time zone, so two exports within the same formatted
            // interval get the same name and the later file overwrites the earlier one.
            DateTime exportTimeStamp = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);

            // The timestamp is appended directly to the prefix with no separator, so the
            // configured date format decides both uniqueness and the characters allowed in the
            // name.
            string fileName = string.Format("{0}{1}",
                fileNamePrefix,
                exportTimeStamp.ToString(dateFormat));

            string relativeFilePath = Path.Combine(exportsFolder, string.Format("{0}{1}", fileName, ".csv"));
            // Server.MapPath depends on HttpContext.Current, so this cannot run on a background
            // thread without a request context.
            string absoluteFilePath = HttpContext.Current.Server.MapPath("~/" + relativeFilePath);

            EnsureDirectoryExists(absoluteFilePath);

            // The ".csv" path is handed to the spreadsheet writer with a single sheet named after
            // the file and no extra sheets.
            ExcelHelper.WriteMultipleSheetsDataToExcel(
                new KeyValuePair<string, DataTable>(fileName, dataTable),
                new Dictionary<string, DataTable>(),
                absoluteFilePath);

            // Upload happens after the local write finishes, and the relative path doubles as the
            // storage key.
            AttachmentsHelper.UploadFileToS3(absoluteFilePath, relativeFilePath);

            return relativeFilePath;
        }

        #endregion

        #region PDF export

        /// <summary>
        /// Handler-agnostic PDF export tail for module exports.
        ///
        /// Renders the supplied payload to a configured-format file on disk and finally uploads
        /// it to S3.
        ///
        /// Returns the relative S3 path (or null if the renderer failed).
        /// </summary>
        public static async Task<string> RenderPdfAndUploadAsync(V2ModulePdfExportRequest request)
        {
            string exportFileExtension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(request.ConnectionString,
                request.OrgId,
                request.ModuleId,
                request.CategoryId);
            string fileName = JsReportPdfExportHelper.BuildExportFileName(request.FileNamePrefix,
                request.Uid?.Replace('/', '_'),
                request.CategoryName,
                exportFileExtension,
                request.TimeZone);
            string relativeFilePath = Path.Combine(request.ExportsFolder, fileName);
            // Path.Combine inserts the platform separator, so "~" plus a relative folder becomes
            // an app-relative path that MapPath resolves under the site root; this needs a live
            // HttpContext, so it fails outside a request.
            string absoluteFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativeFilePath));
            EnsureDirectoryExists(absoluteFilePath);

            var checksToken = ParseChecksToken(request.Checks);
            var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksToken(checksToken, request.ConnectionString);
            var moduleAssocNameMap = await ModuleAssociationHelper
                .GetAssociatedEntityNamesFromChecksAsync(request.ConnectionString, checksToken)
                .ConfigureAwait(false);
            var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(request.ConnectionString,
                request.OrgId,
                request.RecordId,
                request.ModuleId).ConfigureAwait(false);

            // The payload is built lazily through a callback, so it is only assembled if the
            // configured engine actually renders; a false result means no file was produced and
            // nothing is uploaded.
            var renderWithConfiguredEngine = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(request.ConnectionString,
                request.OrgId,
                request.ModuleId,
                request.CategoryId,
                () => Task.FromResult(BuildJsReportPayload(request, checksToken, userIdNameMap, moduleAssocNameMap, associatedActionTrackers)),
                absoluteFilePath,
                request.LogInfo,
                request.LogError).ConfigureAwait(false);

            if (!renderWithConfiguredEngine)
                return null;

            AttachmentsHelper.UploadFileToS3(absoluteFilePath, relativeFilePath);
            return relativeFilePath;
        }

        /// <summary>
        /// Assembles the renderer JSON payload and applies the shared payload
        /// post-processing in one step.
        /// </summary>
        private static JObject BuildJsReportPayload(V2ModulePdfExportRequest request,
            JToken checksToken,
            Dictionary<int, string> userIdNameMap,
            Dictionary<int, Dictionary<int, string>> moduleAssocNameMap,
            List<ActionTrackerLinkedDbo> associatedActionTrackers)
        {
            var dataObject = JsReportNormaliser.BuildBasePayload(
                request.ModuleKey,
                request.Metadata,
                checksToken,
                InspectionV2JsReportPayloadBuilder.ToToken(request.TransitionHistory),
                null,
                request.TimeZone,
                userIdNameMap,
                moduleAssocNameMap);

            // Action trackers are attached before media URLs are normalised, so any media they add
            // is normalised too.
            JsReportPdfExportHelper.ApplyAssociatedActionTracker(dataObject, associatedActionTrackers);
            JsReportNormaliser.NormaliseMediaUrls(dataObject);

            return dataObject;
        }

        #endregion
    }
}

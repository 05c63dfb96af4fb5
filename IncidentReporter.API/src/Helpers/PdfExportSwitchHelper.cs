/*
 * Renders a document through a template service and writes it to a file, returning true only once
 * the bytes are written. Each public entry point checks its own category rules, then hands off to
 * one shared core. The core checks its arguments and resolves the template mapping, either
 * supplied or looked up by org, module, category, section and usage. It calls the payload builder
 * only after a template reference exists, then renders PDF or image bytes and writes the file.
 * Skipped cases and caught exceptions both come back as false.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;

namespace IncidentReporter.API.Helpers
{
    public static class PdfExportSwitchHelper
    {
        // ---------------------------------------------------------
        // STRICT PDF RENDERER
        // ---------------------------------------------------------
        // (Renders ONLY if CategoryId > 0.)

        public static async Task<bool> TryRenderPdfViaJsReportAsync(
            string connectionString,
            int orgId,
            int moduleId,
            int categoryId,
            Func<Task<JObject>> buildPayloadAsync,
            string outputFilePath,
            Action<string> logInfo,
            Action<Exception> logError,
            int? sectionId = null)
        {
            // If Category is 0, this switch should NOT apply.
            if (categoryId <= 0) return false;

            // Only positive categories reach here; sectionId is passed on to narrow the template
            // lookup, and no usage is given.
            return await RenderViaJsReportAsync(
                connectionString, orgId, moduleId, categoryId, buildPayloadAsync, 
                outputFilePath, logInfo, logError, sectionId, asImage: false
            ).ConfigureAwait(false);
        }

        // ---------------------------------------------------------
        // LIST REPORT RENDERER
        // ---------------------------------------------------------

        public static async Task<bool> TryRenderListViaJsReportAsync(
            string connectionString,
            int orgId,
            int moduleId,
            Func<Task<JObject>> buildPayloadAsync,
            string outputFilePath,
            Action<string> logInfo,
            Action<Exception> logError)
        {
            // We pass '0' as categoryId for the Org/Module template
            return await RenderViaJsReportAsync(
                connectionString, orgId, moduleId, 0, buildPayloadAsync, 
                outputFilePath, logInfo, logError, sectionId: null, asImage: false
            ).ConfigureAwait(false);
        }

        // ---------------------------------------------------------
        // Renders page images for mobile-friendly per-page views.
        public static async Task<bool> TryRenderImageViaJsReportAsync(
            string connectionString,
            int orgId,
            int moduleId,
            int categoryId,
            string templateUsage,
            Func<Task<JObject>> buildPayloadAsync,
            string outputFilePath,
            Action<string> logInfo,
            Action<Exception> logError,
            OrgModuleJsReportTemplateDbo templateMapping = null)
        {
            // Images need both a real category and a usage, so category 0, which the list renderer
            // uses for its org/module template, can never render as an image.
            if (categoryId <= 0 || string.IsNullOrWhiteSpace(templateUsage))
            {
                return false;
            }

            // A mapping the caller already holds is passed through so the core can skip its
            // repository query.
            return await RenderViaJsReportAsync(
                connectionString,
                orgId,
                moduleId,
                categoryId,
                buildPayloadAsync,
                outputFilePath,
                logInfo,
                logError,
                sectionId: null,
                asImage: true,
                templateUsage: templateUsage,
                preloadedMapping: templateMapping
            ).ConfigureAwait(false);
        }


        // ---------------------------------------------------------
        // CORE HELPER (Shared Logic)
        // ---------------------------------------------------------

        private static async Task<bool> RenderViaJsReportAsync(
            string connectionString,
            int orgId,
            int moduleId,
            int categoryId,
            Func<Task<JObject>> buildPayloadAsync,
            string outputFilePath,
            Action<string> logInfo,
            Action<Exception> logError,
            int? sectionId,
            bool asImage = false,
            string templateUsage = null,
            OrgModuleJsReportTemplateDbo preloadedMapping = null)
        {
            // Category 0 is allowed here because the list renderer passes it, but negatives are
            // rejected; this check returns false without logging.
            if (string.IsNullOrWhiteSpace(connectionString)
                || orgId <= 0
                || moduleId <= 0
                || categoryId < 0
                || buildPayloadAsync == null
                || string.IsNullOrWhiteSpace(outputFilePath))
            {
                return false;
            }

            try
            {
                // A supplied mapping wins, so its template is used even if it would not match
                // these org, module and category values.
                var mapping = preloadedMapping;

                if (mapping == null)
                {
                    // The repository is created per call from the connection string, so no
                    // connection state is kept between renders.
                    var repo = new OrgModuleJsReportTemplateRepo(connectionString);
                    mapping = await repo.GetActiveTemplateByOrgModuleAndCategoryAsync(
                        orgId,
                        moduleId,
                        categoryId,
                        sectionId,
                        templateUsage
                    ).ConfigureAwait(false);
                }

                // With no mapping found, null id and version go into the builder, and the result
                // is checked just below.
                var templateReference = JsReportTemplateConfigHelper.BuildTemplateReference(
                    mapping?.TemplateId,
                    mapping?.TemplateVersion
                );

                // Returning before the payload builder runs means no data is gathered when no
                // template is set up, and this case is not logged.
                if (templateReference == null || !templateReference.HasReference)
                {
                    return false;
                }

                var payload = await buildPayloadAsync().ConfigureAwait(false);
                // A builder that returns null still renders against an empty object instead of
                // failing on the ToString call below.
                payload = payload ?? new JObject();
                // The whole payload is logged in indented form, so every field sent to the
                // renderer shows up in the info log.
                logInfo?.Invoke("JSReport Payload for OrgId=" + orgId + ", ModuleId=" + moduleId + ", CategoryId=" + categoryId + ": " + payload.ToString(Newtonsoft.Json.Formatting.Indented));

                // The flag picks the render call; both use the same template reference and
                // payload.
                byte[] bytes = asImage
                    ? await JsReportUtils.RenderImageAsync(templateReference, payload).ConfigureAwait(false)
                    : await JsReportUtils.RenderPdfAsync(templateReference, payload).ConfigureAwait(false);

                // For a bare file name such as "report.pdf", the directory is empty, so nothing is
                // created and the file goes to the current working directory.
                string directory = Path.GetDirectoryName(outputFilePath);

                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Any existing file at this path is overwritten.
                File.WriteAllBytes(outputFilePath, bytes);
                return true;
            }
            catch (Exception ex)
            {
                // Failures in the lookup, payload building, rendering or file writing all end
                // here, so callers get the same false as for a missing template and can tell the
                // two apart only by the error log.
                logError?.Invoke(ex);
                return false;
            }
        }
    }
}

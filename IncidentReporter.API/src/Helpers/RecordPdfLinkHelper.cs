using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Helpers;
using NLog;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Generates a record's PDF on demand for the notification variable
    /// {#pdfLink#} and turns the stored relative S3 path into the public
    /// download URL.
    /// </summary>
    public static class RecordPdfLinkHelper
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The placeholder key.
        /// </summary>
        public const string PdfLinkKey = "pdfLink";

        private const string S3BucketUrlConfigKey = "MEDIA_SERVER_URL_S3_bucket";

        /// <summary>
        /// The public S3 link for a stored relative path, e.g.
        /// "2026/70/aja50fC2FnMTYePnxqzxxRkq.pdf" becomes
        /// "https://cdn.example.com/2026/70/aja50fC2FnMTYePnxqzxxRkq.pdf".
        /// </summary>
        public static string BuildPublicUrl(string relativePath)
        {
            // An empty path gives null, not a bare bucket URL.
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }

            // Trailing slashes on the base URL and leading slashes on the path are trimmed, and
            // backslashes become forward slashes, so exactly one slash joins them. If the setting
            // is missing, the result is "/" followed by the path.
            var mediaServerUrl = (AppConfig.Get(S3BucketUrlConfigKey) ?? string.Empty).TrimEnd('/');
            var normalisedPath = relativePath.Replace("\\", "/").TrimStart('/');
            return mediaServerUrl + "/" + normalisedPath;
        }

        /// <summary>
        /// Adds the {#pdfLink#} value to the notification context's
        /// parameters.
        ///
        /// A generation or S3 failure never fails the caller: this method
        /// logs the problem and returns without adding the link.
        /// </summary>
        public static async Task AddGeneratedPdfLinkAsync(
            Dictionary<string, string> contextParams,
            string recordToken,
            Func<Task<string>> generatePdf)
        {
            if (contextParams == null || generatePdf == null)
            {
                return;
            }

            try
            {
                var relativePath = await generatePdf().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    Logger.Warn($"PDF generation returned no file for record {recordToken}.");
                    return;
                }

                // Send without a link rather than with one that points to a missing file.
                if (!AttachmentsHelper.S3Integration.FileExistsInS3(relativePath))
                {
                    Logger.Warn($"Generated PDF {relativePath} is not in S3; sending without a link.");
                    return;
                }

                // Any existing link value in the parameters is overwritten.
                contextParams[PdfLinkKey] = BuildPublicUrl(relativePath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Could not generate the PDF link for record {recordToken}");
            }
        }
    }
}

/*
 * Renders a course batch's QR code sheet as a PDF by filling a template with HTML fragments and
 * handing it to PdfDocumentGenerator. Paths and URLs come from application settings, and the
 * template's placeholders are filled with the organisation banner or name, the product logo, the
 * batch QR image, the batch name and a fixed call to action. Nothing is returned; the result is
 * the file at the output path.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;

namespace IncidentReporter.API.Helpers
{
    public class ExportBatchPDFHelper
    {
        public static void ExportBatchPDF(
            string qrImagePath,
            string organisationBannerRelativePath,
            string organisationName,
            string outputAbsoluteFilePath,
            string templateFile,
            CourseBatchesDBO batchData
        )
        {
            var apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var chromeExecutablePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            // Path.Combine returns the second argument unchanged when it is already rooted, so the
            // executable setting may be absolute or relative to the API base folder.
            var basePath = Path.Combine(apiBaseFolder, chromeExecutablePath);
            var productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
            var templateFileAbsolutePath = Path.Combine(apiBaseFolder, templateFile);
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            // Plain concatenation adds no separator, so the media server setting must end with a
            // slash or the QR path must begin with one.
            var qrImageUrl = $"{mediaServerUrl}{qrImagePath}";

            var organisationBanner = string.Empty;
            // An empty or whitespace-only banner path falls through to a text heading with the
            // organisation name.
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                var organisationBannerUrl = $"{mediaServerUrl}{organisationBannerRelativePath}";
                // The URL is encoded once and reused for both href and src; HtmlEncode escapes the
                // single quote, so the value cannot break out of the single-quoted attributes.
                var encodedBannerUrl = WebUtility.HtmlEncode(organisationBannerUrl);
                organisationBanner = "<a href='" + encodedBannerUrl + "' target='_blank'><img src='" + encodedBannerUrl + "' alt='Organisation Banner'></a>";
            }
            else
            {
                organisationBanner = $"<h2>{WebUtility.HtmlEncode(organisationName)}</h2>";
            }

            var callToActionText = "Scan the QR Code to access this course batch";

            // Backslashes from Windows-style relative paths become forward slashes, so "qr\b1.png"
            // ends up as ".../qr/b1.png".
            var batchQrPathString = $"{qrImageUrl}".Replace("\\", "/");
            var batchQrImage = $"<img src='{WebUtility.HtmlEncode(batchQrPathString)}' alt='QR Code' class='qr-code' />";

            var contentMetadatas = new List<ContentMetaData>
            {
                new ContentMetaData
                {
                    // HtmlEncode returns null for null input, so each ?? turns a missing batch
                    // name into an empty string. The product logo setting is inserted as is,
                    // without encoding.
                    Placeholder = "OrganisationBanner",
                    Content = organisationBanner ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "PtwProductLogo",
                    Content = productLogo ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "BatchQrImage",
                    Content = batchQrImage ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "BatchName",
                    Content = WebUtility.HtmlEncode(batchData.BatchName) ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "CallToAction",
                    Content = callToActionText,
                }
            };

            PdfDocumentGenerator.GeneratePdfByTemplate(basePath, templateFileAbsolutePath, contentMetadatas, outputAbsoluteFilePath);
        }
    }
}

/*
 * Renders a visitor's gate check-in pass as a PDF: visit details, an OTP and a QR image are placed
 * into a template and passed to PdfDocumentGenerator. It differs from the site and batch exports
 * in where the media base URL comes from: AppConfig, under its own key, rather than
 * ConfigurationManager. It also joins URLs with exactly one slash. Every caller-supplied text
 * value is HTML-encoded, and a null value is replaced with an empty string before it reaches the
 * generator.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.API.Handlers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;

namespace IncidentReporter.API.Helpers
{
    public class ExportVisitorGateCheckInQrPDFHelper
    {
        public static void ExportVisitorGateCheckInQrPDF(
            string qrImagePath,
            string organisationBannerRelativePath,
            string organisationName,
            string siteName,
            string visitorName,
            string visitorMobileNumber,
            string personToVisitName,
            string categoryName,
            string visitDate,
            string visitorOtp,
            string outputAbsoluteFilePath,
            string templateFile
        )
        {
            var apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var chromeExecutablePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            // Path.Combine keeps the executable setting unchanged when it is rooted; otherwise it
            // is resolved under the API base folder.
            var basePath = Path.Combine(apiBaseFolder, chromeExecutablePath);
            var productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
            var templateFileAbsolutePath = Path.Combine(apiBaseFolder, templateFile);
            // This media URL is read through AppConfig rather than ConfigurationManager. It can
            // differ from the MEDIA_SERVER_URL used by the other exports.
            var mediaServerUrl = AppConfig.Get("MEDIA_SERVER_URL_S3_bucket");
            var qrImageUrl = mediaServerUrl?.TrimEnd('/') + "/" + qrImagePath?.Replace("\\", "/").TrimStart('/');

            var organisationBanner = string.Empty;
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                // The IsNullOrWhiteSpace check guarantees a non-null path here, so this line needs
                // no null-conditional on the banner path. The base and path are joined with a
                // single slash, as for the QR URL.
                var organisationBannerUrl = mediaServerUrl?.TrimEnd('/') + "/" + organisationBannerRelativePath.Replace("\\", "/").TrimStart('/');
                var encodedBannerUrl = WebUtility.HtmlEncode(organisationBannerUrl);
                // The encoded URL appears in both href and src; HtmlEncode escapes single quotes,
                // so the value stays inside its attributes.
                organisationBanner = "<a href='" + encodedBannerUrl + "' target='_blank'><img src='" + encodedBannerUrl + "' alt='Organisation Banner'></a>";
            }
            else
            {
                organisationBanner = $"<h2>{WebUtility.HtmlEncode(organisationName)}</h2>";
            }

            // The QR path was already normalised when it was joined, so this replacement can only
            // change backslashes that came from the media server setting.
            var qrImagePathString = $"{qrImageUrl}".Replace("\\", "/");
            var qrImageHtml = $"<img src='{WebUtility.HtmlEncode(qrImagePathString)}' alt='QR Code' class='qr-code' />";

            var contentMetadatas = new List<ContentMetaData>
            {
                new ContentMetaData
                {
                    // When there is no banner image, the organisation name appears twice: in the
                    // banner heading and under OrganisationName. HtmlEncode returns null for null
                    // input, so each ?? turns a missing value into an empty string. The visit date
                    // is inserted as the caller formatted it.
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
                    Placeholder = "OrganisationName",
                    Content = WebUtility.HtmlEncode(organisationName) ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "SiteName",
                    Content = WebUtility.HtmlEncode(siteName) ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "VisitorName",
                    Content = WebUtility.HtmlEncode(visitorName) ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "VisitorMobileNumber",
                    Content = WebUtility.HtmlEncode(visitorMobileNumber) ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "PersonToVisitName",
                    Content = WebUtility.HtmlEncode(personToVisitName) ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "CategoryName",
                    Content = WebUtility.HtmlEncode(categoryName) ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "VisitDate",
                    Content = WebUtility.HtmlEncode(visitDate) ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "VisitorOtp",
                    Content = WebUtility.HtmlEncode(visitorOtp) ?? string.Empty,
                },
                new ContentMetaData
                {
                    Placeholder = "VisitorQrImage",
                    Content = qrImageHtml ?? string.Empty,
                }
            };

            // The generated PDF is written to outputAbsoluteFilePath, and the template is resolved
            // under the API base folder.
            PdfDocumentGenerator.GeneratePdfByTemplate(basePath, templateFileAbsolutePath, contentMetadatas, outputAbsoluteFilePath);
        }
    }
}

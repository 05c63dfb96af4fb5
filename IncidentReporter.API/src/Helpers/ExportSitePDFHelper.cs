/*
 * Renders a site's QR code poster as a PDF by filling a template with HTML fragments and passing
 * them to PdfDocumentGenerator. It follows the same path as the batch export: it reads settings,
 * builds the banner or name heading and the QR image tag, then fills the placeholders. The site
 * placeholders carry the location name and short code. The call-to-action text depends on the QR
 * code type.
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
    public class ExportSitePDFHelper
    {
        public static void ExportSitePDF(
            string qrImagePath,
            string organisationBannerRelativePath,
            string organisationName,
            string outputAbsoluteFilePath,
            string templateFile,
            LocationDBO locationData,
            string qrCodeType
        )
        {
            var apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var chromeExecutablePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            // Path.Combine keeps a rooted executable setting as is, so it may be absolute or
            // relative to the API base folder.
            var basePath = Path.Combine(apiBaseFolder, chromeExecutablePath);
            var productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
            var templateFileAbsolutePath = Path.Combine(apiBaseFolder, templateFile);
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            // No separator is inserted here, so the media server setting and the QR path together
            // must supply exactly one slash.
            var qrImageUrl = $"{mediaServerUrl}{qrImagePath}";

            var organisationBanner = string.Empty;
            // The banner image is used only for a non-blank relative path; otherwise the
            // HTML-encoded organisation name is shown as a heading.
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                var organisationBannerUrl = $"{mediaServerUrl}{organisationBannerRelativePath}";
                var encodedBannerUrl = WebUtility.HtmlEncode(organisationBannerUrl);
                organisationBanner = "<a href='" + encodedBannerUrl + "' target='_blank'><img src='" + encodedBannerUrl + "' alt='Organisation Banner'></a>";
            }
            else
            {
                organisationBanner = $"<h2>{WebUtility.HtmlEncode(organisationName)}</h2>";
            }

            var callToActionText = string.Empty;
            // This is an exact, case-sensitive comparison. Any other value, including null or
            // "attendance", gets the ticket-raising text.
            if(qrCodeType == "Attendance"){
                callToActionText = "Scan the QR Code to Mark your attendance on this site";
            }else{
                callToActionText = "Scan the QR Code to Raise a ticket on this site";
            }

            // Converting backslashes to forward slashes turns "sites\s1.png" into a usable URL
            // segment.
            var siteQrPathString = $"{qrImageUrl}".Replace("\\", "/");
            var siteQrImage = $" <img src='{WebUtility.HtmlEncode(siteQrPathString)}' alt='QR Code' class='qr-code' />";

            var contentMetadatas = new List<ContentMetaData>
            {
                new ContentMetaData
                {
                    // Unlike the other entries, SiteName and SiteShortCode have no ?? fallback, so
                    // a null location name or short code leaves a null Content.
                    Placeholder = "OrganisationBanner",
                    Content = organisationBanner ?? "",
                },
                new ContentMetaData
                {
                    Placeholder = "PtwProductLogo",
                    Content = productLogo ?? "",
                },
                new ContentMetaData
                {
                    Placeholder = "SiteQrImage",
                    Content = siteQrImage ?? "",
                },
                new ContentMetaData
                {
                    Placeholder = "SiteName",
                    Content = WebUtility.HtmlEncode(locationData.LocationName),
                },
                new ContentMetaData
                {
                    Placeholder = "SiteShortCode",
                    Content = WebUtility.HtmlEncode(locationData.SiteShortCode),
                },
                new ContentMetaData
                {
                    Placeholder = "CallToAction",
                    Content = callToActionText,
                }
            };

            // The executable path comes first and the output path last; the generated PDF is
            // written to the output path.
            PdfDocumentGenerator.GeneratePdfByTemplate(basePath, templateFileAbsolutePath, contentMetadatas, outputAbsoluteFilePath);
        }
    }
}

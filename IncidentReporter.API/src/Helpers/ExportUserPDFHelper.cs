/*
 * Builds a user PDF from an HTML template. App settings give the executable, the template base
 * folder, the media server URL and the product logo. The QR image path becomes an img tag, and the
 * banner is an image link or an encoded heading. The five placeholder contents then go to
 * PdfDocumentGenerator, which writes to outputAbsoluteFilePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using System.Configuration;

namespace IncidentReporter.API.Helpers
{
    public class ExportUserPDFHelper
    {
        /// <summary>
        /// A null userName or companyName becomes empty placeholder content instead of failing.
        /// </summary>
        public static void ExportUserPDF(string qrImagePath, string organisationBannerRelativePath, string organisationName, string userName, string companyName , string outputAbsoluteFilePath, string templateFile)
        {
            // --- 1. File Paths Configuration ---
            string baseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            string exePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            // Path.Combine throws on null, so both API_BASE_FOLDER and
            // EXPORT_PDF_EXECUTABLE_FILEPATH must be configured.
            string executableFile = Path.Combine(baseFolder, exePath);

            string templateAbsoluteFilePath = Path.Combine(baseFolder, templateFile);

            string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            string productLogoUrl = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
     
            // Backslashes are replaced across the whole concatenated URL, so qr\5.png appended to
            // the media server URL becomes .../qr/5.png; the banner URL gets no such replacement.
            string qrImageUrl = $"{mediaServerUrl}{qrImagePath}".Replace("\\", "/");

            // --- 2. Generate Dynamic HTML Content ---
            string organisationBannerHtml;
            string userQrImageHtml;
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                string orgBannerUrl = $"{mediaServerUrl}{organisationBannerRelativePath}";
                // The banner path is appended to the media server URL as it is, and that one URL
                // is both the link target and the image source.
                organisationBannerHtml = $"<a href='{orgBannerUrl}' target='_blank'><img src='{orgBannerUrl}' alt='Organisation Banner'></a>";
            }
            else
            {
                // Without a banner image the organisation name stands in as a heading; it is
                // HTML-encoded before insertion.
                organisationBannerHtml = $"<h2>{System.Net.WebUtility.HtmlEncode(organisationName)}</h2>";
            }
            userQrImageHtml = $"<img src='{qrImageUrl}' alt='User QR Code' class='qr-code' />";

            // --- 3. Prepare Content for the PDF Service ---
            var contentMetaDatas = new List<ContentMetaData>
	        {
                new ContentMetaData { Placeholder = "OrganisationBanner", Content = organisationBannerHtml ?? "" },
                new ContentMetaData { Placeholder = "PtwProductLogo", Content = productLogoUrl ?? "" },
                new ContentMetaData { Placeholder = "UserName", Content = userName ?? "" },
                new ContentMetaData { Placeholder = "CompanyName", Content = companyName ?? "" },
                new ContentMetaData { Placeholder = "UserQrImage", Content = userQrImageHtml ?? "" },
	        };

            // --- 4. Call the PDF Service ---
            PdfDocumentGenerator.GeneratePdfByTemplate(
                executableFile,
                templateAbsoluteFilePath,
                contentMetaDatas,
                outputAbsoluteFilePath
            );
        }
    }
}

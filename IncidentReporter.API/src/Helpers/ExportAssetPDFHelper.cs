/*
 * Builds an asset PDF from an HTML template. It reads paths and URLs from app settings, builds
 * HTML for the organisation banner and the asset QR code, and pairs these, the product logo
 * setting and the asset's name and unique id with template placeholders. It then passes the
 * placeholders, the executable path, the template path and the output path to
 * PdfDocumentGenerator.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    public class ExportAssetPDFHelper
    {
        /// <summary>
        /// assetData must not be null; its Name and UniqueAssetId are passed as given, without the
        /// empty-string fallback the other placeholders get.
        /// </summary>
        public static void ExportAssetPDF(string qrImagePath, string organisationBannerRelativePath, string organisationName,
              string outputAbsoluteFilePath, string templateFile, AssetDBO assetData)
        {
            // --- 1. File Paths Configuration ---
            string baseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            string exePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            // Path.Combine throws on a null argument, so API_BASE_FOLDER and
            // EXPORT_PDF_EXECUTABLE_FILEPATH must both be set; a rooted executable path replaces
            // the base folder entirely.
            string executableFile = Path.Combine(baseFolder, exePath);
            string productLogoUrl = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
       
            string templateAbsoluteFilePath = Path.Combine(baseFolder, templateFile);
            string mediaServerBaseUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            // The URL is plain concatenation with no separator added, so a MEDIA_SERVER_URL ending
            // in / plus qr/1.png gives .../qr/1.png.
            string qrImageUrl = $"{mediaServerBaseUrl}{qrImagePath}";
            string organisationBannerHtml = string.Empty;

            // --- 2. Generate Dynamic HTML Content ---
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                string orgBannerUrl = $"{mediaServerBaseUrl}{organisationBannerRelativePath}";
                organisationBannerHtml = $"<a href='{orgBannerUrl}' target='_blank'><img src='{orgBannerUrl}' alt='Organisation Banner'></a>";

            }
            else
            {
                // Without a banner image the organisation name is shown as a heading instead and
                // is HTML-encoded before insertion.
                organisationBannerHtml = $"<h2>{HttpUtility.HtmlEncode(organisationName)}</h2>";
            }

            // 3. Set final content into content data model
            string orgImageUrl = string.Format($"{qrImageUrl}").Replace("\\", "/");
            // The interpolated string has no format items, so string.Format returns it unchanged.
            // Backslashes from a Windows-style relative path then become forward slashes so the
            // src works as a URL; the banner URL does not go through this step.
            string qrImageHtml =  $" <img src='{orgImageUrl}' alt='QR Code' class='qr-code' />"; 

            // --- 3. Prepare Content for the PDF Service ---
            var contentMetaDatas = new List<ContentMetaData>
	        {
                new ContentMetaData { Placeholder = "OrganisationBanner", Content = organisationBannerHtml ?? "" },
                new ContentMetaData { Placeholder = "PtwProductLogo", Content = productLogoUrl ?? "" },
                new ContentMetaData { Placeholder = "AssetQrImage", Content = qrImageHtml ?? "" },
                new ContentMetaData { Placeholder = "AssetName", Content = assetData.Name },
                new ContentMetaData { Placeholder = "AssetUID", Content = assetData.UniqueAssetId },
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

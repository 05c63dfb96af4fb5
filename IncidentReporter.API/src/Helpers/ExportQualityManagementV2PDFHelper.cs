/*
 * Renders one quality-management record into a PDF by filling named placeholders of an HTML
 * template and passing them, with the template and output paths, to
 * PdfDocumentGenerator.GeneratePdfByTemplate. ExportQualityManagementV2PDF reads settings and
 * picks the template. It calls ParseChecksForPdf to turn the record's Checks JSON into checklist
 * table rows plus four URL lists sorted by file extension. The Build helpers turn those lists and
 * the transition-history JSON into HTML fragments, and each blank fragment or field becomes "NA".
 * Any exception in the export is logged and swallowed, so callers get no signal that the output
 * file was not written.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.QualityManagementV2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Configuration;

namespace IncidentReporter.API.Helpers
{
    public class ExportQualityManagementV2PDFHelper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Runs the whole export synchronously. organisationBannerRelativePath and
        /// transitionHistoryJson may be null or blank, which gives an organisation-name heading and
        /// an "NA" history respectively.
        /// </summary>
        public static void ExportQualityManagementV2PDF(
            QualityManagementV2ResponseDto qmMgmt,
            string organisationName,
            string organisationBannerRelativePath,
            string outputAbsoluteFilePath,
            string moduleCustomName,
            string transitionHistoryJson)
        {
            try
            {
                var baseFolder = System.Configuration.ConfigurationManager.AppSettings["API_BASE_FOLDER"];
                var pdfExecutablePath = System.Configuration.ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
                // Joined by plain concatenation, not Path.Combine, so the base folder setting must
                // end with a separator or the executable setting must start with one; for example
                // "C:\api\" plus "tools\pdf.exe" gives "C:\api\tools\pdf.exe".
                var pdfExecutableFileAbsolutePath = baseFolder + pdfExecutablePath;

                var pdfTemplatesMasterFolder = System.Configuration.ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
                // Path.GetFileName keeps only the file name of the configured template, dropping
                // any folder part, and the built-in name is used when the setting is absent; that
                // name is then looked up in three folders in turn.
                var pdfTemplateFilePath = System.IO.Path.GetFileName(System.Configuration.ConfigurationManager.AppSettings["EXPORT_QUALITY_MANAGEMENT_V2_PDF_TEMPLATE"]
                    ?? "QualityManagementV2PdfTemplate.html");

                // First choice is the organisation-and-module folder: "Quality Management" with
                // its space removed gives "QualityManagement", so organisation 12 resolves to
                // base\templatesRoot\12\QualityManagement\<template name>.
                var pdfTemplateFileInOrgModuleFolderAbsolutePath = Path.Combine(baseFolder, pdfTemplatesMasterFolder,
                    qmMgmt.OrganisationId.ToString(), "Quality Management".Replace(" ", ""), pdfTemplateFilePath);
                if (!File.Exists(pdfTemplateFileInOrgModuleFolderAbsolutePath))
                {
                    //Template file not found in organisation-module specific folder. Look into organisational folder
                    pdfTemplateFileInOrgModuleFolderAbsolutePath = Path.Combine(baseFolder, pdfTemplatesMasterFolder,
                        qmMgmt.OrganisationId.ToString(), pdfTemplateFilePath);
                }
                var noOrgTemplatesFolder = System.Configuration.ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];
                // The default folder is used without checking that the file exists there, so a
                // missing template shows up only as a failure inside the generator, which the
                // catch below logs.
                if (!File.Exists(pdfTemplateFileInOrgModuleFolderAbsolutePath))
                {
                    //Template file not found in organisation-module specific folder or in organisational folder. Use default template
                    pdfTemplateFileInOrgModuleFolderAbsolutePath =
                        Path.Combine(baseFolder, noOrgTemplatesFolder, pdfTemplateFilePath);
                }

                // The logo, the portal link and the support email go into the template as they
                // are, without HTML encoding, so they must already be valid for the template's
                // markup.
                var productLogoBase64Data = System.Configuration.ConfigurationManager.AppSettings["PRODUCT_LOGO"];
                var portalBaseLink = System.Configuration.ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"];
                var productSupportEmail = System.Configuration.ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"];
                var mediaServerUrl = System.Configuration.ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                // Parse checks for checklist rows, images and media
                string checklistHtml = string.Empty;
                // These empty lists stand in when Checks is null or cannot be parsed; otherwise
                // ParseChecksForPdf replaces them through its out parameters, so the Build helpers
                // always receive non-null lists.
                List<string> imageUrls = new List<string>();
                List<string> videoUrls = new List<string>();
                List<string> audioUrls = new List<string>();
                List<string> fileUrls = new List<string>();

                if (qmMgmt.Checks != null)
                {
                    JToken checksToken = null;
                    try
                    {
                        // Checks may already be a parsed JToken or any object whose ToString
                        // yields JSON text; a parse failure is swallowed, leaving checksToken null
                        // so the checklist and all media placeholders become "NA".
                        if (qmMgmt.Checks is JToken)
                        {
                            checksToken = (JToken)qmMgmt.Checks;
                        }
                        else
                        {
                            checksToken = JToken.Parse(qmMgmt.Checks.ToString());
                        }
                    }
                    catch { }

                    if (checksToken != null)
                    {
                        ParseChecksForPdf(checksToken, mediaServerUrl, out checklistHtml, out imageUrls, out videoUrls, out audioUrls, out fileUrls);
                    }
                }

                // An empty list produces an empty string, which the placeholder list below turns
                // into "NA".
                string imagesHtml = BuildImageAttachmentsHtml(imageUrls);
                string videosHtml = BuildLinkAttachmentsHtml(videoUrls, "Video");
                string audiosHtml = BuildLinkAttachmentsHtml(audioUrls, "Audio");
                string filesHtml = BuildLinkAttachmentsHtml(fileUrls, "File");

                // Banner
                string orgBannerHtml = string.Empty;
                if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
                {
                    // The media server URL is prefixed directly to the relative path, so one of
                    // them must supply the joining slash; the encoded URL serves as both link
                    // target and image source.
                    string fullBannerUrl = WebUtility.HtmlEncode(mediaServerUrl + organisationBannerRelativePath);
                    orgBannerHtml = "<div style='display:block; clear:both; overflow:auto;'><a href='" + fullBannerUrl +
                                    "' target='_blank'><img src='" + fullBannerUrl + "' alt='Organisation Banner' style='float:left; width:200px; height:auto;'></a></div>";
                }
                else
                {
                    // Without a banner, the encoded organisation name is shown as a heading; a
                    // blank name gives an empty heading, unlike the Organisation placeholder,
                    // which falls back to "NA".
                    orgBannerHtml = string.Format("<h2 style='clear:both;'>{0}</h2>", WebUtility.HtmlEncode(organisationName));
                }

                // Transition History HTML
                string transitionHistoryHtml = BuildTransitionHistoryHtml(transitionHistoryJson);

                // Plain text fields are HTML-encoded here, while Checklist, the attachment
                // fragments and TransitionHistory are already HTML built from encoded parts, so
                // encoding them again would show their tags as text. A date equal to
                // default(DateTime) counts as unset and prints "NA"; other dates use a 12-hour
                // day-month-year format with AM/PM. ModuleCustomName has no "NA" fallback.
                var contentMetaDataList = new List<ContentMetaData>()
                {
                    new ContentMetaData { Placeholder = "OrganisationBanner", Content = orgBannerHtml },
                    new ContentMetaData { Placeholder = "ProductLogo", Content = productLogoBase64Data },
                    new ContentMetaData { Placeholder = "ModuleCustomName", Content = WebUtility.HtmlEncode(moduleCustomName) },
                    new ContentMetaData { Placeholder = "Organisation", Content = string.IsNullOrWhiteSpace(organisationName) ? "NA" : WebUtility.HtmlEncode(organisationName) },
                    new ContentMetaData { Placeholder = "Uid", Content = string.IsNullOrWhiteSpace(qmMgmt.Uid) ? "NA" : WebUtility.HtmlEncode(qmMgmt.Uid) },
                    new ContentMetaData { Placeholder = "Status", Content = string.IsNullOrWhiteSpace(qmMgmt.QualityManagementStatusName) ? "NA" : WebUtility.HtmlEncode(qmMgmt.QualityManagementStatusName) },
                    new ContentMetaData { Placeholder = "SiteName", Content = string.IsNullOrWhiteSpace(qmMgmt.SiteName) ? "NA" : WebUtility.HtmlEncode(qmMgmt.SiteName) },
                    new ContentMetaData { Placeholder = "CategoryName", Content = string.IsNullOrWhiteSpace(qmMgmt.CategoryName) ? "NA" : WebUtility.HtmlEncode(qmMgmt.CategoryName) },
                    new ContentMetaData { Placeholder = "CreatedByName", Content = string.IsNullOrWhiteSpace(qmMgmt.CreatedByName) ? "NA" : WebUtility.HtmlEncode(qmMgmt.CreatedByName) },
                    new ContentMetaData { Placeholder = "Checklist", Content = string.IsNullOrWhiteSpace(checklistHtml) ? "NA" : checklistHtml },
                    new ContentMetaData { Placeholder = "Images", Content = string.IsNullOrWhiteSpace(imagesHtml) ? "NA" : imagesHtml },
                    new ContentMetaData { Placeholder = "Videos", Content = string.IsNullOrWhiteSpace(videosHtml) ? "NA" : videosHtml },
                    new ContentMetaData { Placeholder = "Audios", Content = string.IsNullOrWhiteSpace(audiosHtml) ? "NA" : audiosHtml },
                    new ContentMetaData { Placeholder = "Files", Content = string.IsNullOrWhiteSpace(filesHtml) ? "NA" : filesHtml },
                    new ContentMetaData { Placeholder = "CreatedOn", Content = qmMgmt.CreatedOn != default(DateTime) ? qmMgmt.CreatedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") : "NA" },
                    new ContentMetaData { Placeholder = "ModifiedOn", Content = qmMgmt.ModifiedOn != default(DateTime) ? qmMgmt.ModifiedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") : "NA" },
                    new ContentMetaData { Placeholder = "TransitionHistory", Content = string.IsNullOrWhiteSpace(transitionHistoryHtml) ? "NA" : transitionHistoryHtml },
                    new ContentMetaData { Placeholder = "PortalUrl", Content = string.IsNullOrWhiteSpace(portalBaseLink) ? "NA" : portalBaseLink },
                    new ContentMetaData { Placeholder = "OrganisationId", Content = qmMgmt.OrganisationId.ToString() },
                    new ContentMetaData { Placeholder = "Id", Content = qmMgmt.Id.ToString() },
                    new ContentMetaData { Placeholder = "ProductSupportEmail", Content = string.IsNullOrWhiteSpace(productSupportEmail) ? "NA" : productSupportEmail },
                };

                // The generator receives absolute paths for the executable, the chosen template
                // and the output file, plus every placeholder and content pair.
                PdfDocumentGenerator.GeneratePdfByTemplate(pdfExecutableFileAbsolutePath,
                    pdfTemplateFileInOrgModuleFolderAbsolutePath, contentMetaDataList, outputAbsoluteFilePath);
            }
            catch (Exception ex)
            {
                // Only the message goes to the class logger, and the full exception goes to the
                // named exception logger; nothing is rethrown.
                _logger.Error(ex.Message);
                _exceptionLogger.Error(ex);
            }
        }

        /// <summary>
        /// Walks Sections[].Checks[] and Sections[].SectionFiles[] in document order. Value checks
        /// become rows of a two-column table body with no table element around them, so the
        /// template must supply it. Media values become absolute URLs, split by extension into
        /// images, videos, audio and other files. A token without a Sections array yields empty
        /// HTML and four empty lists.
        /// </summary>
        private static void ParseChecksForPdf(JToken checksToken, string mediaServerUrl, out string checklistHtml, out List<string> imageUrls, out List<string> videoUrls, out List<string> audioUrls, out List<string> fileUrls)
        {
            StringBuilder sb = new StringBuilder();
            imageUrls = new List<string>();
            videoUrls = new List<string>();
            audioUrls = new List<string>();
            fileUrls = new List<string>();

            JArray sections = checksToken["Sections"] as JArray;
            if (sections == null)
            {
                checklistHtml = string.Empty;
                return;
            }

            // Each element of Sections and of Checks is cast to JObject. A non-object element
            // throws an InvalidCastException, which escapes to the export method's catch, and then
            // no PDF is produced.
            foreach (JObject section in sections)
            {
                string sectionName = section["SectionName"]?.ToString();
                string sectionType = section["SectionType"]?.ToString();
                // A comment section is skipped completely, including its SectionFiles, because the
                // continue also jumps past the SectionFiles block below.
                if (string.Equals(sectionType, "comment", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                JArray checks = section["Checks"] as JArray;
                if (checks != null)
                {
                    foreach (JObject check in checks)
                    {
                        string label = check["Label"]?.ToString();
                        string type = check["Type"]?.ToString();
                        string valueRaw = check["Value"]?.ToString();

                        // Unlabelled checks are dropped whatever their type, including file and
                        // image checks, so their attachments never reach the media lists.
                        if (string.IsNullOrWhiteSpace(label))
                        {
                            continue;
                        }

                        // Gather file/image paths
                        if (string.Equals(type, "file", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(type, "image", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(type, "photo", StringComparison.OrdinalIgnoreCase))
                        {
                            // The value may be a real JSON array or a string holding array JSON;
                            // if neither works, the check contributes nothing.
                            JArray paths = check["Value"] as JArray;
                            if (paths == null && !string.IsNullOrWhiteSpace(valueRaw))
                            {
                                try { paths = JArray.Parse(valueRaw); } catch { }
                            }

                            if (paths != null)
                            {
                                foreach (var pathValue in paths)
                                {
                                    string p = string.Empty;
                                    JObject jObj = pathValue as JObject;
                                    if (jObj != null)
                                    {
                                        // An object entry uses the first present of Path, Url and
                                        // Value, falling back to the object's own JSON text; any
                                        // other entry uses its ToString text.
                                        p = jObj["Path"]?.ToString()
                                            ?? jObj["Url"]?.ToString()
                                            ?? jObj["Value"]?.ToString()
                                            ?? pathValue.ToString();
                                    }
                                    else if (pathValue != null)
                                    {
                                        p = pathValue.ToString();
                                    }

                                    if (!string.IsNullOrWhiteSpace(p))
                                    {
                                        // Backslashes become slashes across the whole URL after
                                        // joining. For example, "uploads\site\a.PNG" gives the
                                        // media server URL plus "uploads/site/a.PNG", and its
                                        // lowercased extension ".png" puts it in the image list. A
                                        // path with no extension or an unknown one goes to the
                                        // file list.
                                        string fileUrl = string.Format("{0}{1}", mediaServerUrl, p).Replace("\\", "/");
                                        string extension = Path.GetExtension(p)?.ToLowerInvariant();
                                        if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".gif" || extension == ".bmp" || extension == ".webp")
                                        {
                                            imageUrls.Add(fileUrl);
                                        }
                                        else if (extension == ".mp4" || extension == ".avi" || extension == ".mov" || extension == ".wmv" || extension == ".mkv")
                                        {
                                            videoUrls.Add(fileUrl);
                                        }
                                        else if (extension == ".mp3" || extension == ".wav" || extension == ".aac" || extension == ".ogg" || extension == ".m4a")
                                        {
                                            audioUrls.Add(fileUrl);
                                        }
                                        else
                                        {
                                            fileUrls.Add(fileUrl);
                                        }
                                    }
                                }
                            }
                        }
                        else if (!string.Equals(type, "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            // Any other non-comment type, such as text or number, shows the
                            // value's ToString text, so a missing value becomes an empty cell.
                            string formattedValue = valueRaw ?? string.Empty;

                            // Handle array or multiselect values
                            if (string.Equals(type, "multiselect", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(type, "checkbox", StringComparison.OrdinalIgnoreCase))
                            {
                                // For multiselect and checkbox, an array value is joined with
                                // commas, so ["A","B"] shows as "A, B"; a non-array value keeps
                                // its raw text.
                                JArray arr = check["Value"] as JArray;
                                if (arr != null)
                                {
                                    formattedValue = string.Join(", ", arr.Select(v => v.ToString()));
                                }
                            }

                            sb.Append("<tr>");
                            // Label and value are both HTML-encoded because they come from the
                            // check data.
                            sb.Append(string.Format("<td class='key'>{0}</td>", WebUtility.HtmlEncode(label)));
                            sb.Append(string.Format("<td class='value'>{0}</td>", WebUtility.HtmlEncode(formattedValue)));
                            sb.Append("</tr>");
                        }
                    }
                }

                // Check SectionFiles for files
                JArray sectionFiles = section["SectionFiles"] as JArray;
                // Section-level attachments are resolved and classified by the same rules as file
                // checks, and are appended after that section's checks.
                if (sectionFiles != null)
                {
                    foreach (JToken sectionFile in sectionFiles)
                    {
                        string p = string.Empty;
                        JObject jObj = sectionFile as JObject;
                        if (jObj != null)
                        {
                            p = jObj["Path"]?.ToString()
                                ?? jObj["Url"]?.ToString()
                                ?? jObj["Value"]?.ToString()
                                ?? sectionFile.ToString();
                        }
                        else if (sectionFile != null)
                        {
                            p = sectionFile.ToString();
                        }

                        if (!string.IsNullOrWhiteSpace(p))
                        {
                            string fileUrl = string.Format("{0}{1}", mediaServerUrl, p).Replace("\\", "/");
                            string extension = Path.GetExtension(p)?.ToLowerInvariant();
                            if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".gif" || extension == ".bmp" || extension == ".webp")
                            {
                                imageUrls.Add(fileUrl);
                            }
                            else if (extension == ".mp4" || extension == ".avi" || extension == ".mov" || extension == ".wmv" || extension == ".mkv")
                            {
                                videoUrls.Add(fileUrl);
                            }
                            else if (extension == ".mp3" || extension == ".wav" || extension == ".aac" || extension == ".ogg" || extension == ".m4a")
                            {
                                audioUrls.Add(fileUrl);
                            }
                            else
                            {
                                fileUrls.Add(fileUrl);
                            }
                        }
                    }
                }
            }

            checklistHtml = sb.ToString();
        }

        /// <summary>
        /// Returns an empty string for a null or empty list. Otherwise it builds one block of
        /// clickable thumbnails capped at 200 pixels, with alt text numbered from 1, so three URLs
        /// give Image 1, Image 2 and Image 3.
        /// </summary>
        private static string BuildImageAttachmentsHtml(List<string> imageUrls)
        {
            if (imageUrls == null || !imageUrls.Any())
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            int imageIndex = 1;
            sb.Append("<div style='width:100%; padding:0; border:none;'>");
            foreach (string uri in imageUrls)
            {
                string encodedUri = WebUtility.HtmlEncode(uri);
                sb.Append("<div style='display:inline-block; margin:6px; vertical-align:top;'>"
                    + "<a href='" + encodedUri + "' target='_blank' style='text-decoration:none; display:block;'>"
                    + "<img src='" + encodedUri + "' alt='Image " + imageIndex++ + "' "
                    + "style='max-width:200px; max-height:200px; width:auto; height:auto; object-fit:contain; border:1px solid #eee; display:block;' />"
                    + "</a></div>");
            }
            sb.Append("<div style='clear:both;'></div>");
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders each URL as a link labelled with the given word and a 1-based counter; for
        /// example, two videos give "Video 1" and "Video 2". The links are concatenated with no
        /// separator, so spacing comes from the bdm-audio-video-file class in the template.
        /// </summary>
        private static string BuildLinkAttachmentsHtml(List<string> urls, string label)
        {
            if (urls == null || !urls.Any())
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            int fileIndex = 1;
            foreach (string uri in urls)
            {
                sb.Append("<a href='" + WebUtility.HtmlEncode(uri) + "' class='bdm-audio-video-file' target='_blank'>" + WebUtility.HtmlEncode(label) + " " + fileIndex++ + "</a>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Deserializes the history JSON into AuditLogTransitionHistoryDbo records and renders one
        /// paragraph per record, newest first, followed by that record's attachments and a line
        /// break. Blank input, an empty list and any parsing or rendering error all return an empty
        /// string, which the caller shows as "NA"; errors are logged but not rethrown.
        /// </summary>
        private static string BuildTransitionHistoryHtml(string transitionHistoryJson)
        {
            if (string.IsNullOrWhiteSpace(transitionHistoryJson))
            {
                return string.Empty;
            }

            try
            {
                var history = JsonConvert.DeserializeObject<List<AuditLogTransitionHistoryDbo>>(transitionHistoryJson);
                if (history == null || !history.Any())
                {
                    return string.Empty;
                }

                StringBuilder sb = new StringBuilder();
                // The media server URL is read from settings again here rather than passed in, so
                // history links use the same setting as the checklist links.
                var mediaServerUrl = System.Configuration.ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                // Sorting the nullable timestamp in descending order puts records without
                // TransitionedAt last, since null compares below every value.
                history = history.OrderByDescending(h => h.TransitionedAt).ToList();

                foreach (var record in history)
                {
                    string timestamp = record.TransitionedAt.HasValue ? record.TransitionedAt.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : "NA";
                    string user = record.UserName ?? "System";
                    string state = record.StateName ?? string.Empty;
                    string trigger = record.Trigger ?? string.Empty;

                    // Each line reads "time - user - trigger → state"; a missing user shows
                    // "System", and a missing trigger or state leaves that slot empty.
                    sb.Append("<p>" + WebUtility.HtmlEncode(timestamp) + " - " + WebUtility.HtmlEncode(user) + " - " + WebUtility.HtmlEncode(trigger) + " → " + WebUtility.HtmlEncode(state) + "</p>");

                    if (record.SectionFiles != null && record.SectionFiles.HasValues)
                    {
                        JArray files = record.SectionFiles;
                        if (files != null)
                        {
                            foreach (JToken file in files)
                            {
                                string p = string.Empty;
                                JObject jObj = file as JObject;
                                if (jObj != null)
                                {
                                    p = jObj["Path"]?.ToString()
                                        ?? jObj["Url"]?.ToString()
                                        ?? jObj["Value"]?.ToString()
                                        ?? file.ToString();
                                }
                                else if (file != null)
                                {
                                    p = file.ToString();
                                }

                                if (!string.IsNullOrWhiteSpace(p))
                                {
                                    // The URL is built as in ParseChecksForPdf but HTML-encoded
                                    // here. Only jpg, jpeg, png and gif render as thumbnails, so
                                    // bmp and webp files, which the checklist shows as images,
                                    // appear here as Attachment links.
                                    string url = WebUtility.HtmlEncode(string.Format("{0}{1}", mediaServerUrl, p).Replace("\\", "/"));
                                    string ext = Path.GetExtension(p)?.ToLowerInvariant();
                                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif")
                                    {
                                        sb.Append("<div style='display:inline-block; margin:6px;'><a href='" + url + "' target='_blank'><img src='" + url + "' style='max-width:180px; max-height:180px; object-fit:contain; border:1px solid #eee;' /></a></div>");
                                    }
                                    else
                                    {
                                        sb.Append("<a href='" + url + "' target='_blank' class='bdm-audio-video-file'>Attachment</a>");
                                    }
                                }
                            }
                        }
                    }
                    sb.Append("<br>");
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                _logger.Error("Error parsing transition history: " + ex.Message);
                return string.Empty;
            }
        }
    }
}

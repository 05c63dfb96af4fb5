/*
 * Turns one environment management record into a PDF by filling an HTML template's placeholders
 * and passing them to PdfDocumentGenerator. The public method picks the template through a chain
 * of file-existence fallbacks. It parses the record's Checks JSON with ParseChecksForPdf into
 * checklist table rows and attachment URL lists sorted by file extension, which the builder
 * methods then render as HTML. It also renders a transition history from a separate JSON string
 * and sends every value as ContentMetaData to the generator. All paths and URLs come from
 * AppSettings, and exceptions raised anywhere in the export are logged and not rethrown.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EnvironmentManagementV2;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace IncidentReporter.API.Helpers
{
    public class ExportEnvironmentManagementV2PDFHelper
    {
        /// <summary>
        /// Gets only the exception message, while the named ExceptionLogger below gets the full
        /// exception object, stack trace included.
        /// </summary>
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// The caller supplies outputAbsoluteFilePath, which is handed straight to the generator as
        /// the destination. A null or blank transitionHistoryJson, like any other empty section,
        /// ends up as the text "NA" in the PDF.
        /// </summary>
        public static void ExportEnvironmentManagementV2PDF(EnvironmentManagementV2ResponseDto envMgmt, string organisationName, string organisationBannerRelativePath, string outputAbsoluteFilePath, string moduleCustomName, string transitionHistoryJson)
        {
            try
            {
                string apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
                string exportPdfExecutableFilePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
                // The two settings are joined by plain string concatenation, not Path.Combine, so
                // one of them must carry the separator between folder and executable path.
                string pdfTemplatePath = apiBaseFolder + exportPdfExecutableFilePath;

                string templatesRootFolder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
                // Path.GetFileName keeps only the file name, so any folder part in the setting is
                // ignored; the default name is used when the key is missing.
                string environmentManagementV2TemplateName = Path.GetFileName(ConfigurationManager.AppSettings["EXPORT_ENVIRONMENT_MANAGEMENT_V2_PDF_TEMPLATE"] ?? "EnvironmentManagementV2PdfTemplate.html");

                // The literal becomes "EnvironmentManagement". For organisation 42 this gives
                // base/root/42/EnvironmentManagement/<template file>, which is tried first.
                // Path.Combine throws when a setting is missing (null), and the catch below then
                // logs it.
                string templatePath = Path.Combine(apiBaseFolder, templatesRootFolder, envMgmt.OrganisationId.ToString(), "Environment Management".Replace(" ", String.Empty), environmentManagementV2TemplateName);

                if (!File.Exists(templatePath))
                {
                    // The second choice is the organisation folder without the module subfolder.
                    templatePath = Path.Combine(apiBaseFolder, templatesRootFolder, envMgmt.OrganisationId.ToString(), environmentManagementV2TemplateName);
                }

                string templatesFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];

                if (!File.Exists(templatePath))
                {
                    // The last fallback is the shared templates folder, and it is not checked for
                    // existence; a missing file only surfaces in the generator.
                    templatePath = Path.Combine(apiBaseFolder, templatesFolder, environmentManagementV2TemplateName);
                }

                string productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
                string telmevoLink = ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"];
                string supportEmail = ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"];
                // Prefixed to every relative media path by plain concatenation, so it must end
                // where the stored paths begin, usually with a trailing slash.
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                // Parse checks/answers from the Checks property
                string checklistContent = string.Empty;
                // Start empty so the HTML builders get empty lists when Checks is null or
                // unparsable; ParseChecksForPdf replaces them through its out parameters.
                List<string> attachmentImages = new List<string>();
                List<string> attachmentVideos = new List<string>();
                List<string> attachmentAudios = new List<string>();
                List<string> attachmentFiles = new List<string>();

                if (envMgmt.Checks != null)
                {
                    JToken checksToken = null;
                    try
                    {
                        // An existing JToken is used as is; any other object is round-tripped
                        // through its string form. A parse failure is swallowed, leaving the
                        // checklist empty so it shows as "NA".
                        if (envMgmt.Checks is JToken)
                            checksToken = (JToken)envMgmt.Checks;
                        else
                            checksToken = JToken.Parse(envMgmt.Checks.ToString());
                    }
                    catch { }

                    if (checksToken != null)
                    {
                        ParseChecksForPdf(checksToken, mediaServerUrl,
                            out checklistContent, out attachmentImages, out attachmentVideos, out attachmentAudios, out attachmentFiles);
                    }
                }

                string imageAttachmentsHtml = BuildImageAttachmentsHtml(attachmentImages);
                string videoAttachmentsHtml = BuildLinkAttachmentsHtml(attachmentVideos, "Video");
                string audioAttachmentsHtml = BuildLinkAttachmentsHtml(attachmentAudios, "Audio");
                string fileAttachmentsHtml = BuildLinkAttachmentsHtml(attachmentFiles, "File");

                // Built from a separate JSON string, not from envMgmt, so history can be present
                // even when Checks is empty.
                string transitionHistoryHtml = BuildTransitionHistoryHtml(transitionHistoryJson);

                string organisationContent = string.Empty;
                if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
                {
                    // Encoded once and reused for both href and src. The banner links to the
                    // full-size image and is drawn at 200px wide.
                    string bannerFullUrl = WebUtility.HtmlEncode($"{mediaServerUrl}{organisationBannerRelativePath}");
                    organisationContent = "<div style='display:block; clear:both; overflow:auto;'><a href='" + bannerFullUrl + "' target='_blank'><img src='" + bannerFullUrl + "' alt='Organisation Banner' style='float:left; width:200px; height:auto;'></a></div>";
                }
                else
                {
                    // Without a banner, the organisation name is shown as a heading instead.
                    organisationContent = $"<h2 style='clear:both;'>{WebUtility.HtmlEncode(organisationName)}</h2>";
                }

                // Placeholder names must match the tokens in the template. Free text from the
                // record is HTML-encoded here. Checklist, attachments and history are already
                // HTML, and ProductLogo, PortalUrl and the support email come raw from config.
                // Blank values become "NA", and DateTime.MinValue counts as an unset date. The
                // date format is 12-hour with an AM/PM marker, and the month abbreviation follows
                // the current culture.
                List<ContentMetaData> data = new List<ContentMetaData>
                {
                    new ContentMetaData { Placeholder = "OrganisationBanner", Content = organisationContent },
                    new ContentMetaData { Placeholder = "ProductLogo", Content = productLogo },
                    new ContentMetaData { Placeholder = "ModuleCustomName", Content = WebUtility.HtmlEncode(moduleCustomName) },
                    new ContentMetaData { Placeholder = "Organisation", Content = string.IsNullOrWhiteSpace(organisationName) ? "NA" : WebUtility.HtmlEncode(organisationName) },
                    new ContentMetaData { Placeholder = "Uid", Content = string.IsNullOrWhiteSpace(envMgmt.Uid) ? "NA" : WebUtility.HtmlEncode(envMgmt.Uid) },
                    new ContentMetaData { Placeholder = "Status", Content = string.IsNullOrWhiteSpace(envMgmt.EnvironmentManagementStatusName) ? "NA" : WebUtility.HtmlEncode(envMgmt.EnvironmentManagementStatusName) },
                    new ContentMetaData { Placeholder = "SiteName", Content = string.IsNullOrWhiteSpace(envMgmt.SiteName) ? "NA" : WebUtility.HtmlEncode(envMgmt.SiteName) },
                    new ContentMetaData { Placeholder = "CategoryName", Content = string.IsNullOrWhiteSpace(envMgmt.CategoryName) ? "NA" : WebUtility.HtmlEncode(envMgmt.CategoryName) },
                    new ContentMetaData { Placeholder = "CreatedByName", Content = string.IsNullOrWhiteSpace(envMgmt.CreatedByName) ? "NA" : WebUtility.HtmlEncode(envMgmt.CreatedByName) },
                    new ContentMetaData { Placeholder = "Checklist", Content = string.IsNullOrWhiteSpace(checklistContent) ? "NA" : checklistContent },
                    new ContentMetaData { Placeholder = "Images", Content = string.IsNullOrWhiteSpace(imageAttachmentsHtml) ? "NA" : imageAttachmentsHtml },
                    new ContentMetaData { Placeholder = "Videos", Content = string.IsNullOrWhiteSpace(videoAttachmentsHtml) ? "NA" : videoAttachmentsHtml },
                    new ContentMetaData { Placeholder = "Audios", Content = string.IsNullOrWhiteSpace(audioAttachmentsHtml) ? "NA" : audioAttachmentsHtml },
                    new ContentMetaData { Placeholder = "Files", Content = string.IsNullOrWhiteSpace(fileAttachmentsHtml) ? "NA" : fileAttachmentsHtml },
                    new ContentMetaData { Placeholder = "CreatedOn", Content = envMgmt.CreatedOn != DateTime.MinValue ? envMgmt.CreatedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") : "NA" },
                    new ContentMetaData { Placeholder = "ModifiedOn", Content = envMgmt.ModifiedOn != DateTime.MinValue ? envMgmt.ModifiedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") : "NA" },
                    new ContentMetaData { Placeholder = "TransitionHistory", Content = string.IsNullOrWhiteSpace(transitionHistoryHtml) ? "NA" : transitionHistoryHtml },
                    new ContentMetaData { Placeholder = "PortalUrl", Content = string.IsNullOrWhiteSpace(telmevoLink) ? "NA" : telmevoLink },
                    new ContentMetaData { Placeholder = "OrganisationId", Content = envMgmt.OrganisationId.ToString() },
                    new ContentMetaData { Placeholder = "Id", Content = envMgmt.Id.ToString() },
                    new ContentMetaData { Placeholder = "ProductSupportEmail", Content = string.IsNullOrWhiteSpace(supportEmail) ? "NA" : supportEmail },
                };

                // Writes the PDF to outputAbsoluteFilePath using the configured executable and the
                // resolved template.
                PdfDocumentGenerator.GeneratePdfByTemplate(pdfTemplatePath, templatePath, data, outputAbsoluteFilePath);
            }
            catch (Exception ex)
            {
                // Only the message goes to the class log; the full exception, with its stack, goes
                // to the exception log.
                _logger.Error(ex.Message);
                _exceptionLogger.Error(ex);
            }
        }

        /// <summary>
        /// Parses the Checks JSON and extracts:
        /// - Checklist rows with Label and Value
        /// - Attachment URLs grouped by type (images, videos, audios, files)
        /// </summary>
        private static void ParseChecksForPdf(
    JToken checksToken, string mediaServerUrl,
    out string checklistHtml,
    out List<string> imageUrls, out List<string> videoUrls,
    out List<string> audioUrls, out List<string> fileUrls)
        {
            // Expects a root object whose "Sections" array holds objects with SectionType, a
            // "Checks" array of {Label, Type, Value} and an optional "SectionFiles" array. Output
            // lists are created before the early return so callers never get null.
            var htmlBuilder = new StringBuilder();
            imageUrls = new List<string>();
            videoUrls = new List<string>();
            audioUrls = new List<string>();
            fileUrls = new List<string>();

            var sections = checksToken["Sections"] as JArray;
            if (sections == null)
            {
                checklistHtml = string.Empty;
                return;
            }

            foreach (var section in sections)
            {
                var sectionName = section["SectionName"]?.ToString();
                var sectionType = section["SectionType"]?.ToString();

                // Comment-type sections are skipped whole, including their SectionFiles, because
                // the continue runs before the attachment loop.
                if (string.Equals(sectionType, "comment", StringComparison.OrdinalIgnoreCase))
                    continue;

                var checks = section["Checks"] as JArray;
                if (checks != null)
                {
                    foreach (var check in checks)
                    {
                        var label = check["Label"]?.ToString();
                        var type = check["Type"]?.ToString();
                        var value = check["Value"]?.ToString();

                        // A check with no label is dropped entirely; for file-type checks this
                        // drops their attachments too.
                        if (string.IsNullOrWhiteSpace(label)) continue;

                        // File, image and photo checks add nothing to the table; their paths only
                        // feed the attachment lists.
                        if (string.Equals(type, "file", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(type, "image", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(type, "photo", StringComparison.OrdinalIgnoreCase))
                        {
                            // Value may be a real JSON array or a string holding one. A string
                            // that fails to parse is swallowed and yields no attachments.
                            var pathsArray = check["Value"] as JArray;
                            if (pathsArray == null && !string.IsNullOrWhiteSpace(value))
                            {
                                try
                                {
                                    pathsArray = JArray.Parse(value);
                                }
                                catch { }
                            }

                            if (pathsArray != null)
                            {
                                foreach (var pathItem in pathsArray)
                                {
                                    // For object items, the first present property among Path, Url
                                    // and Value wins; otherwise the object's JSON text is used. A
                                    // property present with a JSON null value turns into an empty
                                    // string, not a fall-through, so that item is skipped by the
                                    // blank check.
                                    string filePath = pathItem is JObject fileObj
                                        ? (fileObj["Path"]?.ToString() ?? fileObj["Url"]?.ToString() ?? fileObj["Value"]?.ToString() ?? pathItem.ToString())
                                        : pathItem.ToString();

                                    if (!string.IsNullOrWhiteSpace(filePath))
                                    {
                                        // Backslashes are replaced across the whole URL. For
                                        // example, a stored path uploads\a.JPG becomes
                                        // uploads/a.JPG after the media prefix.
                                        string fullUrl = $"{mediaServerUrl}{filePath}".Replace("\\", "/");
                                        // The extension is taken from the stored path and
                                        // lowercased, so ".JPG" matches ".jpg". Paths with no
                                        // extension or an unlisted one fall through to the generic
                                        // file list.
                                        string ext = Path.GetExtension(filePath)?.ToLowerInvariant() ?? "";

                                        if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".bmp" || ext == ".webp")
                                            imageUrls.Add(fullUrl);
                                        else if (ext == ".mp4" || ext == ".avi" || ext == ".mov" || ext == ".wmv" || ext == ".mkv")
                                            videoUrls.Add(fullUrl);
                                        else if (ext == ".mp3" || ext == ".wav" || ext == ".aac" || ext == ".ogg" || ext == ".m4a")
                                            audioUrls.Add(fullUrl);
                                        else
                                            fileUrls.Add(fullUrl);
                                    }
                                }
                            }
                        }
                        else if (!string.Equals(type, "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            // Value is the token's string form, so an array or object would appear
                            // as raw JSON text unless it is flattened below.
                            string displayValue = value ?? string.Empty;
                            if (string.Equals(type, "multiselect", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(type, "checkbox", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only true JSON arrays are joined: ["A","B"] shows as "A, B". A
                                // string-encoded array is printed as it is stored.
                                var arrayVal = check["Value"] as JArray;
                                if (arrayVal != null)
                                {
                                    displayValue = string.Join(", ", arrayVal.Select(v => v.ToString()));
                                }
                            }

                            // Only <tr> rows are emitted; the template must provide the
                            // surrounding table and style the key and value classes.
                            htmlBuilder.Append("<tr>");
                            htmlBuilder.Append($"<td class='key'>{WebUtility.HtmlEncode(label)}</td>");
                            htmlBuilder.Append($"<td class='value'>{WebUtility.HtmlEncode(displayValue)}</td>");
                            htmlBuilder.Append("</tr>");
                        }
                    }
                }

                // Section-level files use the same path and extension rules as file checks. Their
                // URLs are added after that section's check attachments, so list order follows
                // document order.
                var sectionFiles = section["SectionFiles"] as JArray;
                if (sectionFiles != null)
                {
                    foreach (var fileObj in sectionFiles)
                    {
                        string filePath = fileObj is JObject fo
                            ? (fo["Path"]?.ToString() ?? fo["Url"]?.ToString() ?? fo["Value"]?.ToString() ?? fileObj.ToString())
                            : fileObj.ToString();

                        if (!string.IsNullOrWhiteSpace(filePath))
                        {
                            string fullUrl = $"{mediaServerUrl}{filePath}".Replace("\\", "/");
                            string ext = Path.GetExtension(filePath)?.ToLowerInvariant() ?? "";

                            if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".bmp" || ext == ".webp")
                                imageUrls.Add(fullUrl);
                            else if (ext == ".mp4" || ext == ".avi" || ext == ".mov" || ext == ".wmv" || ext == ".mkv")
                                videoUrls.Add(fullUrl);
                            else if (ext == ".mp3" || ext == ".wav" || ext == ".aac" || ext == ".ogg" || ext == ".m4a")
                                audioUrls.Add(fullUrl);
                            else
                                fileUrls.Add(fullUrl);
                        }
                    }
                }
            }

            // Empty when no section produced a row, which the caller shows as "NA".
            checklistHtml = htmlBuilder.ToString();
        }

        /// <summary>
        /// Renders each image as a thumbnail capped at 200px that links to the full image. Alt text
        /// is numbered from 1 in list order, and an empty list returns an empty string, which the
        /// caller turns into "NA".
        /// </summary>
        private static string BuildImageAttachmentsHtml(List<string> imageUrls)
        {
            if (imageUrls == null || !imageUrls.Any()) return string.Empty;
            var sb = new StringBuilder();
            int counter = 1;
            sb.Append("<div style='width:100%; padding:0; border:none;'>");
            foreach (var url in imageUrls)
            {
                string encodedUrl = WebUtility.HtmlEncode(url);
                sb.Append($"<div style='display:inline-block; margin:6px; vertical-align:top;'><a href='{encodedUrl}' target='_blank' style='text-decoration:none; display:block;'><img src='{encodedUrl}' alt='Image {counter++}' style='max-width:200px; max-height:200px; width:auto; height:auto; object-fit:contain; border:1px solid #eee; display:block;' /></a></div>");
            }
            sb.Append("<div style='clear:both;'></div></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Produces numbered links such as "Video 1", "Video 2", joined with no separator; spacing
        /// comes from the bdm-audio-video-file class in the template.
        /// </summary>
        private static string BuildLinkAttachmentsHtml(List<string> urls, string label)
        {
            if (urls == null || !urls.Any()) return string.Empty;
            var sb = new StringBuilder();
            int counter = 1;
            foreach (var url in urls)
            {
                sb.Append($"<a href='{WebUtility.HtmlEncode(url)}' class='bdm-audio-video-file' target='_blank'>{WebUtility.HtmlEncode(label)} {counter++}</a>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Deserializes the JSON into AuditLogTransitionHistoryDbo entries and renders one
        /// paragraph per transition, followed by any attachments and a line break. Malformed JSON
        /// is logged and yields an empty string, which shows as "NA".
        /// </summary>
        private static string BuildTransitionHistoryHtml(string transitionHistoryJson)
        {
            if (string.IsNullOrWhiteSpace(transitionHistoryJson))
            {
                return string.Empty;
            }

            try
            {
                var transitions = JsonConvert.DeserializeObject<List<AuditLogTransitionHistoryDbo>>(transitionHistoryJson);
                if (transitions == null || !transitions.Any())
                {
                    return string.Empty;
                }

                var sb = new StringBuilder();
                // Read from config again here rather than passed in, so it must match the value
                // used for checklist attachments.
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                // Sort transitions by date descending (latest at top)
                transitions = transitions.OrderByDescending(t => t.TransitionedAt).ToList();

                foreach (var history in transitions)
                {
                    string transitionDate = history.TransitionedAt.HasValue
                        ? history.TransitionedAt.Value.ToString("dd-MMM-yyyy hh:mm:ss tt")
                        : "NA";
                    // A missing user name is shown as "System"; a missing state or trigger prints
                    // as blank.
                    string user = history.UserName ?? "System";
                    string state = history.StateName ?? string.Empty;
                    string trigger = history.Trigger ?? string.Empty;

                    // The line reads "date - user - trigger → state". The date is left unencoded
                    // because it comes from a format string, not user data.
                    sb.Append("<p>" + transitionDate + " - " + WebUtility.HtmlEncode(user) + " - " + WebUtility.HtmlEncode(trigger) + " → " + WebUtility.HtmlEncode(state) + "</p>");

                    // Check for attached files in each history item
                    if (history.SectionFiles != null && history.SectionFiles.HasValues)
                    {
                        var attachArray = history.SectionFiles;
                        if (attachArray != null)
                        {
                            foreach (var fileObj in attachArray)
                            {
                                string filePath = fileObj is Newtonsoft.Json.Linq.JObject fo
                                    ? (fo["Path"]?.ToString() ?? fo["Url"]?.ToString() ?? fo["Value"]?.ToString() ?? fileObj.ToString())
                                    : fileObj.ToString();

                                if (!string.IsNullOrWhiteSpace(filePath))
                                {
                                    // The URL is encoded once here and used in both href and src.
                                    string fileUrl = WebUtility.HtmlEncode($"{mediaServerUrl}{filePath}".Replace("\\", "/"));
                                    string extension = Path.GetExtension(filePath)?.ToLowerInvariant();

                                    // Only jpg, jpeg, png and gif are shown inline in history.
                                    // Other types, bmp and webp included, become a plain
                                    // "Attachment" link.
                                    if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".gif")
                                    {
                                        sb.Append($"<div style='display:inline-block; margin:6px;'><a href='{fileUrl}' target='_blank'><img src='{fileUrl}' style='max-width:180px; max-height:180px; object-fit:contain; border:1px solid #eee;' /></a></div>");
                                    }
                                    else
                                    {
                                        sb.Append($"<a href='{fileUrl}' target='_blank' class='bdm-audio-video-file'>Attachment</a>");
                                    }
                                }
                            }
                        }
                    }

                    // Separates each transition block, including the thumbnails appended after its
                    // paragraph.
                    sb.Append("<br>");
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Only the message is logged, to the class logger and not the exception logger,
                // and the PDF still renders with "NA" for history.
                _logger.Error("Error parsing transition history: " + ex.Message);
                return string.Empty;
            }
        }
    }
}

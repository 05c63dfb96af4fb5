/*
 * Builds a PDF report for one MoC V2 record by filling named placeholders in an HTML template and
 * handing them to an external PDF generator executable. ExportMocV2PDF reads paths and URLs from
 * app settings and picks a template by falling back through three locations. It then calls
 * ParseChecksForPdf to sort attachment paths by extension into image, video, audio and other-file
 * lists, which BuildImageAttachmentsHtml and BuildLinkAttachmentsHtml turn into HTML fragments.
 * BuildTransitionHistoryHtml separately renders a JSON list of state transitions, newest first.
 * Blank values become "NA", and any exception during the export is logged and swallowed, so
 * callers never see one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Configuration;
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Models;
using NLog;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Static helper with no per-call state; the only shared members are the two loggers.
    /// </summary>
    public class ExportMocV2PDFHelper
    {
        /// <summary>
        /// The class logger gets only the exception message, while the named "ExceptionLogger"
        /// below gets the full exception object.
        /// </summary>
        private readonly static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// mocV2 is dereferenced inside the try, so a null record ends up as a logged
        /// NullReferenceException rather than a thrown one. A null or blank transitionHistoryJson
        /// gives a "NA" history.
        /// </summary>
        public static void ExportMocV2PDF(MocV2ResponseDto mocV2, string organisationName, string organisationBannerRelativePath, string outputAbsoluteFilePath, string moduleCustomName, string transitionHistoryJson)
        {
            try
            {
                string apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
                string exportPdfExecutable = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
                // Plain concatenation with no separator, so API_BASE_FOLDER must end with a
                // separator or the executable setting must start with one.
                string executableFilepath = apiBaseFolder + exportPdfExecutable;

                string pdfTemplatesRootFolder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
                // Path.GetFileName drops any folder part of the setting, so only the bare file
                // name is searched for at each of the template locations below.
                string pdfTemplateFilename = Path.GetFileName(ConfigurationManager.AppSettings["EXPORT_MOC_V2_PDF_TEMPLATE"]);
                
                // Will look for organisationId + Moc V2 template or default template
                string templateFilepath = Path.Combine(
                    apiBaseFolder,
                    pdfTemplatesRootFolder,
                    mocV2.OrganisationId.ToString(),
                    "Moc V2".Replace(" ", string.Empty),
                    pdfTemplateFilename);

                // Second lookup drops the "MocV2" subfolder. For organisation 42 and template
                // "moc.html", the order is base/root/42/MocV2/moc.html, then
                // base/root/42/moc.html, then base/TEMPLATES_FOLDER/moc.html.
                if (!File.Exists(templateFilepath))
                {
                    templateFilepath = Path.Combine(
                        apiBaseFolder,
                        pdfTemplatesRootFolder,
                        mocV2.OrganisationId.ToString(),
                        pdfTemplateFilename);
                }

                string productTemplatesFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];
                // The product-level path is taken without checking that it exists, so the
                // generator always receives some path.
                if (!File.Exists(templateFilepath))
                {
                    templateFilepath = Path.Combine(apiBaseFolder, productTemplatesFolder, pdfTemplateFilename);
                }

                string productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
                string portalUrl = ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"];
                string productSupportEmail = ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"];
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                // Parse Checklist/Attachments from ConfigChecksJson
                string checklistHtml = string.Empty;
                // These start empty so the attachment builders still get lists when
                // ConfigChecksJson is null; ParseChecksForPdf replaces them through its out
                // parameters.
                List<string> imageUrls = new List<string>();
                List<string> videoUrls = new List<string>();
                List<string> audioUrls = new List<string>();
                List<string> fileUrls = new List<string>();

                // Only a null token is skipped here; a token without a Sections array still
                // returns empty lists from the parser.
                if (mocV2.ConfigChecksJson != null)
                {
                    ParseChecksForPdf(mocV2.ConfigChecksJson, mediaServerUrl, out checklistHtml, out imageUrls, out videoUrls, out audioUrls, out fileUrls);
                }

                // An empty list yields an empty string, which the mappings below turn into "NA".
                string imageAttachmentsHtml = BuildImageAttachmentsHtml(imageUrls);
                string videoAttachmentsHtml = BuildLinkAttachmentsHtml(videoUrls, "Video");
                string audioAttachmentsHtml = BuildLinkAttachmentsHtml(audioUrls, "Audio");
                string fileAttachmentsHtml = BuildLinkAttachmentsHtml(fileUrls, "File");

                // Parse Transition History
                string transitionHistoryHtml = BuildTransitionHistoryHtml(transitionHistoryJson);

                // Header block
                string organisationBannerUpdated = string.Empty;
                if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
                {
                    // The media server URL and relative path are joined without a separator, then
                    // HTML-encoded once and reused for both the link and the image source.
                    string organisationBannerAbsolutePath = WebUtility.HtmlEncode(string.Format("{0}{1}", mediaServerUrl, organisationBannerRelativePath));
                    organisationBannerUpdated = "<div style='display:block; clear:both; overflow:auto;'><a href='" + organisationBannerAbsolutePath + "' target='_blank'><img src='" + organisationBannerAbsolutePath + "' alt='Organisation Banner' style='float:left; width:200px; height:auto;'></a></div>";
                }
                else
                {
                    // Without a banner path, the organisation name is shown as an encoded heading
                    // instead of an image.
                    organisationBannerUpdated = string.Format("<h2 style='clear:both;'>{0}</h2>", WebUtility.HtmlEncode(organisationName));
                }

                // ProductLogo is inserted as read from configuration, and ModuleCustomName has no
                // "NA" fallback, unlike the fields added after it.
                List<ContentMetaData> contentPlaceholderMappings = new List<ContentMetaData>()
                   {
                       new ContentMetaData() { Placeholder = "OrganisationBanner", Content = organisationBannerUpdated },
                       new ContentMetaData() { Placeholder = "ProductLogo", Content = productLogo },
                       new ContentMetaData() { Placeholder = "ModuleCustomName", Content = WebUtility.HtmlEncode(moduleCustomName) }
                   };

                // Each text field follows one rule: blank becomes "NA", anything else is
                // HTML-encoded. The attachment and history fragments are not encoded again because
                // their builders already encoded the URLs and text inside them.
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "Organisation", Content = string.IsNullOrWhiteSpace(organisationName) ? "NA" : WebUtility.HtmlEncode(organisationName) });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "MocUid", Content = string.IsNullOrWhiteSpace(mocV2.MocUid) ? "NA" : WebUtility.HtmlEncode(mocV2.MocUid) });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "Status", Content = string.IsNullOrWhiteSpace(mocV2.MocState) ? "NA" : WebUtility.HtmlEncode(mocV2.MocState) });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "LocationName", Content = string.IsNullOrWhiteSpace(mocV2.LocationName) ? "NA" : WebUtility.HtmlEncode(mocV2.LocationName) });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "CategoryName", Content = string.IsNullOrWhiteSpace(mocV2.CategoryName) ? "NA" : WebUtility.HtmlEncode(mocV2.CategoryName) });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "InitiatedByName", Content = string.IsNullOrWhiteSpace(mocV2.InitiatedByName) ? "NA" : WebUtility.HtmlEncode(mocV2.InitiatedByName) });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "Images", Content = string.IsNullOrWhiteSpace(imageAttachmentsHtml) ? "NA" : imageAttachmentsHtml });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "Videos", Content = string.IsNullOrWhiteSpace(videoAttachmentsHtml) ? "NA" : videoAttachmentsHtml });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "Audios", Content = string.IsNullOrWhiteSpace(audioAttachmentsHtml) ? "NA" : audioAttachmentsHtml });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "Files", Content = string.IsNullOrWhiteSpace(fileAttachmentsHtml) ? "NA" : fileAttachmentsHtml });
                // default(DateTime) counts as unset. Otherwise the format gives day, abbreviated
                // month, four-digit year and a 12-hour time with AM/PM; month names and the
                // designator follow the current culture.
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "CreatedOn", Content = mocV2.CreatedOn == default(DateTime) ? "NA" : mocV2.CreatedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "ModifiedOn", Content = mocV2.ModifiedOn == default(DateTime) ? "NA" : mocV2.ModifiedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "TransitionHistory", Content = string.IsNullOrWhiteSpace(transitionHistoryHtml) ? "NA" : transitionHistoryHtml });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "PortalUrl", Content = string.IsNullOrWhiteSpace(portalUrl) ? "NA" : portalUrl });
                // Numeric ids are always written as text and never fall back to "NA".
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "OrganisationId", Content = mocV2.OrganisationId.ToString() });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "MocId", Content = mocV2.Id.ToString() });
                contentPlaceholderMappings.Add(new ContentMetaData() { Placeholder = "ProductSupportEmail", Content = string.IsNullOrWhiteSpace(productSupportEmail) ? "NA" : productSupportEmail });

                // How the placeholder names are matched inside the template is decided by
                // DocumentService; this call only supplies the executable, template, mappings and
                // output path.
                PdfDocumentGenerator.GeneratePdfByTemplate(executableFilepath, templateFilepath, contentPlaceholderMappings, outputAbsoluteFilePath);
            }
            catch (Exception ex)
            {
                // Errors are logged twice and then dropped, so the method returns normally whether
                // or not the PDF was produced.
                _logger.Error(ex.Message);
                _exceptionLogger.Error(ex);
            }
        }

        /// <summary>
        /// Walks checksToken["Sections"] and, for every non-comment section, handles its Checks and
        /// SectionFiles. File-like checks and section files go into the URL lists by extension, and
        /// other labelled checks become key/value table rows in checklistHtml. All out parameters
        /// are assigned even on the early return.
        /// </summary>
        private static void ParseChecksForPdf(JToken checksToken, string mediaServerUrl, out string checklistHtml, out List<string> imageUrls, out List<string> videoUrls, out List<string> audioUrls, out List<string> fileUrls)
        {
            StringBuilder htmlBuilder = new StringBuilder();
            imageUrls = new List<string>();
            videoUrls = new List<string>();
            audioUrls = new List<string>();
            fileUrls = new List<string>();

            // The "as" cast yields null when Sections is missing or not an array, which produces
            // empty results rather than an error.
            var sections = checksToken["Sections"] as JArray;
            if (sections == null)
            {
                checklistHtml = string.Empty;
                return;
            }

            // Every section must be a JSON object; any other element makes the foreach cast throw,
            // and that ends the whole export through the caller's catch.
            foreach (JObject section in sections)
            {
                string sectionType = section["SectionType"]?.ToString();

                // The comparison ignores case, and a comment section is skipped whole, including
                // its SectionFiles.
                if (string.Equals(sectionType, "comment", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // SectionFiles are read only inside this block, so a section without a Checks
                // array contributes none of its files.
                var checks = section["Checks"] as JArray;
                if (checks != null)
                {
                    foreach (JObject check in checks)
                    {
                        string label = check["Label"]?.ToString();
                        string type = check["Type"]?.ToString();
                        string value = check["Value"]?.ToString();

                        // A check with a blank label is dropped entirely, including any files it
                        // lists.
                        if (string.IsNullOrWhiteSpace(label))
                            continue;

                        // Files/Images handling
                        if (string.Equals(type, "file", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(type, "image", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(type, "photo", StringComparison.OrdinalIgnoreCase))
                        {
                            // Value may be a real JSON array or a string holding array text, such
                            // as "[\"docs/a.png\"]", which parses to one string token. A parse
                            // failure is ignored and the check then adds nothing.
                            JArray filesArray = check["Value"] as JArray;
                            if (filesArray == null && !string.IsNullOrWhiteSpace(value))
                            {
                                try { filesArray = JArray.Parse(value); } catch { }
                            }

                            if (filesArray != null)
                            {
                                foreach (JToken fileToken in filesArray)
                                {
                                    // Both Path and Url are read first because the token may be an
                                    // object; a bare string token falls through to its own text.
                                    // Only an object token is indexed by name, so a string token
                                    // is read as its own text.
                                    string relativePath = (fileToken as JObject)?["Path"]?.ToString() ?? (fileToken as JObject)?["Url"]?.ToString() ?? fileToken.ToString();
                                    if (!string.IsNullOrWhiteSpace(relativePath))
                                    {
                                        // Backslashes are turned into slashes across the whole
                                        // joined string, so "uploads\x\a.png" becomes
                                        // "uploads/x/a.png". mediaServerUrl needs a trailing slash
                                        // because nothing is inserted between the two parts.
                                        string absoluteUrl = string.Format("{0}{1}", mediaServerUrl, relativePath).Replace("\\", "/");
                                        // The extension is taken from the relative path and
                                        // lowercased, so ".PNG" matches ".png". A path with no
                                        // extension gives an empty string and falls through to
                                        // fileUrls.
                                        string extension = Path.GetExtension(relativePath)?.ToLowerInvariant();
                                        // Only these six extensions count as images; anything not
                                        // matched by the image, video or audio lists is treated as
                                        // a generic file.
                                        if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".gif" || extension == ".bmp" || extension == ".webp")
                                        {
                                            imageUrls.Add(absoluteUrl);
                                        }
                                        else if (extension == ".mp4" || extension == ".avi" || extension == ".mov" || extension == ".wmv" || extension == ".mkv")
                                        {
                                            videoUrls.Add(absoluteUrl);
                                        }
                                        else if (extension == ".mp3" || extension == ".wav" || extension == ".aac" || extension == ".ogg" || extension == ".m4a")
                                        {
                                            audioUrls.Add(absoluteUrl);
                                        }
                                        else
                                        {
                                            fileUrls.Add(absoluteUrl);
                                        }
                                    }
                                }
                            }
                        }
                        else if (!string.Equals(type, "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            // Textual values
                            string displayValue = value ?? string.Empty;
                            // For multiselect and checkbox, an array value is joined with ", ", so
                            // ["Red","Blue"] shows as "Red, Blue". A non-array value keeps its
                            // plain text, and a missing value shows as an empty cell.
                            if (string.Equals(type, "multiselect", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "checkbox", StringComparison.OrdinalIgnoreCase))
                            {
                                JArray arr = check["Value"] as JArray;
                                if (arr != null)
                                {
                                    displayValue = string.Join(", ", arr.Select(v => v.ToString()));
                                }
                            }
                            // Both label and value are HTML-encoded so that user text cannot add
                            // markup to the row.
                            htmlBuilder.Append("<tr>");
                            htmlBuilder.Append(string.Format("<td class='key'>{0}</td>", WebUtility.HtmlEncode(label)));
                            htmlBuilder.Append(string.Format("<td class='value'>{0}</td>", WebUtility.HtmlEncode(displayValue)));
                            htmlBuilder.Append("</tr>");
                        }
                    }

                    // Also check SectionFiles
                    var sectionFiles = section["SectionFiles"] as JArray;
                    if (sectionFiles != null)
                    {
                        foreach (JToken fileToken in sectionFiles)
                        {
                            string relativePath = (fileToken as JObject)?["Path"]?.ToString() ?? (fileToken as JObject)?["Url"]?.ToString() ?? fileToken.ToString();
                            if (!string.IsNullOrWhiteSpace(relativePath))
                            {
                                string absoluteUrl = string.Format("{0}{1}", mediaServerUrl, relativePath).Replace("\\", "/");
                                string extension = Path.GetExtension(relativePath)?.ToLowerInvariant();
                                if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".gif" || extension == ".bmp" || extension == ".webp")
                                {
                                    imageUrls.Add(absoluteUrl);
                                }
                                else if (extension == ".mp4" || extension == ".avi" || extension == ".mov" || extension == ".wmv" || extension == ".mkv")
                                {
                                    videoUrls.Add(absoluteUrl);
                                }
                                else if (extension == ".mp3" || extension == ".wav" || extension == ".aac" || extension == ".ogg" || extension == ".m4a")
                                {
                                    audioUrls.Add(absoluteUrl);
                                }
                                else
                                {
                                    fileUrls.Add(absoluteUrl);
                                }
                            }
                        }
                    }
                }
            }

            // Only textual checks add rows, and the result has no surrounding table element.
            checklistHtml = htmlBuilder.ToString();
        }

        /// <summary>
        /// Returns an empty string for a null or empty list, which the caller shows as "NA". Each
        /// URL is encoded once and used as both the link target and the thumbnail source.
        /// </summary>
        private static string BuildImageAttachmentsHtml(List<string> imageUrls)
        {
            if (imageUrls == null || !imageUrls.Any()) return string.Empty;
            StringBuilder sb = new StringBuilder();
            // Alt text numbers images from 1 in list order, so three images get "Image 1" through
            // "Image 3".
            int counter = 1;
            sb.Append("<div style='width:100%; padding:0; border:none;'>");
            foreach (var rawUrl in imageUrls)
            {
                string url = WebUtility.HtmlEncode(rawUrl);
                // A single quote in the URL is encoded as &#39;, so it can't break the
                // single-quoted attribute.
                sb.Append("<div style='display:inline-block; margin:6px; vertical-align:top;'>" +
                          "<a href='" + url + "' target='_blank' style='text-decoration:none; display:block;'>" +
                          "<img src='" + url + "' alt='Image " + counter++ + "' style='max-width:200px; max-height:200px; width:auto; height:auto; object-fit:contain; border:1px solid #eee; display:block;' />" +
                          "</a></div>");
            }
            // A clearing div ends the row of inline blocks before the outer container closes.
            sb.Append("<div style='clear:both;'></div></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Produces back-to-back anchors with no separator between them. Three audio URLs give
        /// "Audio 1", "Audio 2" and "Audio 3". The label is written without encoding, and callers
        /// pass only fixed words.
        /// </summary>
        private static string BuildLinkAttachmentsHtml(List<string> urls, string label)
        {
            if (urls == null || !urls.Any()) return string.Empty;
            StringBuilder sb = new StringBuilder();
            int counter = 1;
            foreach (var url in urls)
            {
                sb.Append("<a href='" + WebUtility.HtmlEncode(url) + "' class='bdm-audio-video-file' target='_blank'>" + label + " " + counter++ + "</a>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Deserializes a JSON array of AuditLogTransitionHistoryDbo and renders one paragraph per
        /// entry, with that entry's attached files shown below it. Malformed JSON is caught, only
        /// its message is logged, and an empty string is returned, which the caller shows as "NA".
        /// The media server URL is read here rather than passed in.
        /// </summary>
        private static string BuildTransitionHistoryHtml(string transitionHistoryJson)
        {
            if (string.IsNullOrWhiteSpace(transitionHistoryJson)) return string.Empty;
            try
            {
                var history = JsonConvert.DeserializeObject<List<AuditLogTransitionHistoryDbo>>(transitionHistoryJson);
                if (history == null || !history.Any()) return string.Empty;

                StringBuilder sb = new StringBuilder();
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                // Sorts newest first. Entries with no TransitionedAt sort last, because the
                // default comparer treats a null nullable as smaller than any value.
                history = history.OrderByDescending(h => h.TransitionedAt).ToList();
                foreach (var item in history)
                {
                    string timeStr = item.TransitionedAt.HasValue ? item.TransitionedAt.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : "NA";
                    // A missing user is shown as "System", and a missing trigger or state as empty
                    // text. The time string is not encoded because it comes only from date
                    // formatting or the literal "NA".
                    string userName = item.UserName ?? "System";
                    string toState = item.StateName ?? string.Empty;
                    string trigger = item.Trigger ?? string.Empty;

                    // Each line reads "time - user - trigger → state".
                    sb.Append("<p>" + timeStr + " - " + WebUtility.HtmlEncode(userName) + " - " + WebUtility.HtmlEncode(trigger) + " → " + WebUtility.HtmlEncode(toState) + "</p>");

                    // HasValues requires at least one child, so an empty SectionFiles adds
                    // nothing.
                    if (item.SectionFiles != null && item.SectionFiles.HasValues)
                    {
                        var files = item.SectionFiles;
                        if (files != null)
                        {
                            foreach (JToken fileToken in files)
                            {
                                // Unlike ParseChecksForPdf, a bare string token gives null here
                                // and is skipped. Only objects with a Path or Url produce output.
                                string relativePath = (fileToken as JObject)?["Path"]?.ToString() ?? (fileToken as JObject)?["Url"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(relativePath))
                                {
                                    string absoluteUrl = WebUtility.HtmlEncode(string.Format("{0}{1}", mediaServerUrl, relativePath).Replace("\\", "/"));
                                    string extension = Path.GetExtension(relativePath)?.ToLowerInvariant();
                                    // This image list is narrower than the checklist one: .bmp and
                                    // .webp files become plain "Attachment" links here.
                                    if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".gif")
                                    {
                                        sb.Append("<div style='display:inline-block; margin:6px;'><a href='" + absoluteUrl + "' target='_blank'><img src='" + absoluteUrl + "' style='max-width:180px; max-height:180px; object-fit:contain; border:1px solid #eee;' /></a></div>");
                                    }
                                    else
                                    {
                                        sb.Append("<a href='" + absoluteUrl + "' target='_blank' class='bdm-audio-video-file'>Attachment</a>");
                                    }
                                }
                            }
                        }
                    }
                    // A line break follows every entry, whether or not it had files.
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

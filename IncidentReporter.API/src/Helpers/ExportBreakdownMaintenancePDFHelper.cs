/*
 * Builds a breakdown maintenance PDF by turning a maintenance record, its checklist JSON and its
 * transition history JSON into HTML fragments, then handing them to a template-based PDF
 * generator. ExportBreakdownMaintenancePDF is the only public entry point: it picks a template,
 * calls ParseChecksForPdf to split the checklist into table rows and media URLs, and passes each
 * URL list to the attachment builders. It also calls BuildTransitionHistoryHtml, then maps every
 * fragment to a named template placeholder. Paths and URLs all come from application settings, and
 * every failure is logged rather than thrown.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.BreakdownMaintenance;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using NLog;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Holds only static members, so it keeps no state between calls apart from the two shared
    /// loggers.
    /// </summary>
    public class ExportBreakdownMaintenancePDFHelper
    {
        /// <summary>
        /// Receives a short message for each failure, while the exception logger below receives the
        /// full exception object.
        /// </summary>
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Writes the PDF to outputAbsoluteFilePath. Callers never receive an exception, because
        /// any failure inside is caught and logged at the end of this method.
        /// </summary>
        public static void ExportBreakdownMaintenancePDF(BreakdownMaintenanceResponseDto breakdownMaintenance, string organisationName, 
            string organisationBannerRelativePath, string outputAbsoluteFilePath, string moduleCustomName, string transitionHistoryJson)
        {
            try
            {
                var executablePath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
                var pdfExecutable = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
                // Joined by plain concatenation with no separator, so API_BASE_FOLDER must end
                // with a separator or the executable setting must start with one.
                var pdfExecutableFilePath = $"{executablePath}{pdfExecutable}";

                //Using the PDF Templates foplder from Web API
                var rootTemplateFoldetPath = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];

                var templateFilename = Path.GetFileName(ConfigurationManager.AppSettings["EXPORT_BREAKDOWN_MAINTENANCE_PDF_TEMPLATE"]);
                // Looks for the most specific template first: base folder, template root,
                // organisation id, then "BreakdownMaintenance" (the spaces are removed), then the
                // template file name.
                var templateFilePath = Path.Combine(executablePath, rootTemplateFoldetPath, breakdownMaintenance.OrganisationId.ToString(), "Breakdown Maintenance".Replace(" ", string.Empty), templateFilename);

                if (!File.Exists(templateFilePath))
                {
                    // Falls back to the organisation folder without the module subfolder.
                    templateFilePath = Path.Combine(executablePath, rootTemplateFoldetPath, breakdownMaintenance.OrganisationId.ToString(), templateFilename);
                }

                var templatesFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];
                if (!File.Exists(templateFilePath))
                {
                    // Falls back to the shared templates folder. The existence of this last
                    // candidate is not checked, so a missing template only shows up when the
                    // generator runs.
                    templateFilePath = Path.Combine(executablePath, templatesFolder, templateFilename);
                }

                var productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
                var telmevoBaseUrl = ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"];
                var productSupportEmail = ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"];
                var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                // Parse checklist and extract images/videos
                string checklistHtml = string.Empty;
                var imageUrls = new List<string>();
                var videoUrls = new List<string>();
               // These empty lists are what the builders receive when Checks is null; otherwise
               // ParseChecksForPdf replaces them through its out parameters.
               var audioUrls = new List<string>();
                var fileUrls = new List<string>();

                if (breakdownMaintenance.Checks != null)
                {
                    // Checks may arrive either as raw JSON text or as an already-built object.
                    // Invalid JSON text throws here and ends the export through the catch block.
                    var checksToken = breakdownMaintenance.Checks is string jsonString
                       ? JToken.Parse(jsonString)
                        : JToken.FromObject(breakdownMaintenance.Checks);

                    ParseChecksForPdf(checksToken, mediaServerUrl, out checklistHtml, out imageUrls, out videoUrls, out audioUrls, out fileUrls);
                }

               string imagesHtml = BuildImageAttachmentsHtml(imageUrls);
               string videosHtml = BuildLinkAttachmentsHtml(videoUrls, "Video");
               string audiosHtml = BuildLinkAttachmentsHtml(audioUrls, "Audio");
               string filesHtml  = BuildLinkAttachmentsHtml(fileUrls, "File");

                // Transition history
               string transitionHtml = BuildTransitionHistoryHtml(transitionHistoryJson);

                // Organisation banner
                string organisationBannerHTML = string.Empty;
                // A banner image linked to itself is used when a banner path exists; otherwise the
                // encoded organisation name is shown as a heading.
                if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
                {
                    // The banner path is appended to the media server URL with no separator, the
                    // same way as the checklist media paths.
                    var absoluteUrl = HttpUtility.HtmlAttributeEncode($"{mediaServerUrl}{organisationBannerRelativePath}");
                    organisationBannerHTML = "<div style='display:block; clear:both; overflow:auto;'><a href='" + absoluteUrl +
                        "' target='_blank'><img src='" + absoluteUrl + "' alt='Organisation Banner' style='float:left; width:200px; height:auto;'></a></div>";
                }
                else
                {
                    organisationBannerHTML = string.Format("<h2 style='clear:both;'>{0}</h2>", HttpUtility.HtmlEncode(organisationName));
                }

                var contentMetaDataList = new List<ContentMetaData>()
                {
                   new ContentMetaData(){ Placeholder = "OrganisationBanner", Content = organisationBannerHTML },
                    new ContentMetaData(){ Placeholder = "ProductLogo", Content = productLogo },
                    new ContentMetaData(){ Placeholder = "ModuleCustomName", Content = HttpUtility.HtmlEncode(moduleCustomName) }
                };
              // Text placeholders follow one rule: a blank value becomes "NA", and user-entered
              // names are HTML-encoded before they go into the template.
              contentMetaDataList.Add(new ContentMetaData() { Placeholder = "Organisation", Content = string.IsNullOrWhiteSpace(organisationName) ? "NA" : HttpUtility.HtmlEncode(organisationName) });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "BreakdownMaintenanceUID", Content = string.IsNullOrWhiteSpace(breakdownMaintenance.Uid) ? "NA" : breakdownMaintenance.Uid });
               contentMetaDataList.Add(new ContentMetaData() { Placeholder = "Status", Content = string.IsNullOrWhiteSpace(breakdownMaintenance.BreakdownMaintenanceStatusName) ? "NA" : breakdownMaintenance.BreakdownMaintenanceStatusName });
                // Produces a whole table row, or nothing, so the Due Date row disappears from the
                // PDF instead of showing "NA". The day and year are numeric and the month is
                // abbreviated using the current culture.
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "DueDateRow", Content = breakdownMaintenance.DueDate.HasValue ? string.Format("<tr><td class='key'>Due Date</td><td class='value'>{0}</td></tr>", breakdownMaintenance.DueDate.Value.ToString("dd-MMM-yyyy")) : string.Empty });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "Site", Content = string.IsNullOrWhiteSpace(breakdownMaintenance.SiteName) ? "NA" : HttpUtility.HtmlEncode(breakdownMaintenance.SiteName) });
               contentMetaDataList.Add(new ContentMetaData() { Placeholder = "CategoryName", Content = string.IsNullOrWhiteSpace(breakdownMaintenance.CategoryName) ? "NA" : HttpUtility.HtmlEncode(breakdownMaintenance.CategoryName) });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "InitiatedByName", Content = string.IsNullOrWhiteSpace(breakdownMaintenance.InitiatedByName) ? "NA" : HttpUtility.HtmlEncode(breakdownMaintenance.InitiatedByName) });
                // An empty checklist becomes an empty string rather than "NA", so no stray text
                // appears inside the checklist table.
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "Checklist", Content = string.IsNullOrWhiteSpace(checklistHtml) ? string.Empty : checklistHtml });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "Images", Content = string.IsNullOrWhiteSpace(imagesHtml) ? "NA" : imagesHtml });
               contentMetaDataList.Add(new ContentMetaData() { Placeholder = "Videos", Content = string.IsNullOrWhiteSpace(videosHtml) ? "NA" : videosHtml });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "Audios", Content = string.IsNullOrWhiteSpace(audiosHtml) ? "NA" : audiosHtml });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "Files", Content = string.IsNullOrWhiteSpace(filesHtml) ? "NA" : filesHtml });
                // An unset DateTime (its default value) is treated as missing. The format uses a
                // 12-hour clock with an AM/PM marker.
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "CreatedOn", Content = breakdownMaintenance.CreatedOn == default(DateTime) ? "NA" : breakdownMaintenance.CreatedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "ModifiedOn", Content = breakdownMaintenance.ModifiedOn == default(DateTime) ? "NA" : breakdownMaintenance.ModifiedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "TransitionHistory", Content = string.IsNullOrWhiteSpace(transitionHtml) ? "NA" : transitionHtml });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "PortalUrl", Content = string.IsNullOrWhiteSpace(telmevoBaseUrl) ? "NA" : telmevoBaseUrl });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "OrganisationId", Content = breakdownMaintenance.OrganisationId.ToString() });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "BreakdownMaintenanceId", Content = breakdownMaintenance.Id.ToString() });
                contentMetaDataList.Add(new ContentMetaData() { Placeholder = "ProductSupportEmail", Content = string.IsNullOrWhiteSpace(productSupportEmail) ? "NA" : productSupportEmail });

                // Receives the executable path, the chosen template, the placeholder list and the
                // output path. A generator failure lands in the catch block below like every other
                // error.
                PdfDocumentGenerator.GeneratePdfByTemplate(pdfExecutableFilePath, templateFilePath, contentMetaDataList, outputAbsoluteFilePath);
            }
            catch (Exception exception)
            {
                // Catch any exception and log
                _logger.Error(exception.Message);
                // The full exception, including its stack trace, goes to the dedicated exception
                // logger.
                _exceptionLogger.Error(exception);
            }
        }

        /// <summary>
        /// Expects a root object with a "Sections" array; a non-object root makes the string
        /// indexer throw, and that exception is caught by the caller. All out lists are created
        /// fresh, so every output is non-null even when the method returns early.
        /// </summary>
        private static void ParseChecksForPdf(JToken checksToken, string mediaServerUrl, out string checklistHtml,
            out List<string> imageUrls, out List<string> videoUrls, out List<string> audioUrls, out List<string> fileUrls)
        {
            var checklistBuilder = new StringBuilder();
            imageUrls = new List<string>();
            videoUrls = new List<string>();
           audioUrls = new List<string>();
            fileUrls = new List<string>();

            // A missing or non-array "Sections" yields an empty checklist and empty media lists.
            var sectionsArray = checksToken["Sections"] as JArray;
            if (sectionsArray == null)
            {
                checklistHtml = string.Empty;
                return;
            }

            foreach (var section in sectionsArray)
            {
                var sectionName = section["SectionName"]?.ToString();
                var sectionType = section["SectionType"]?.ToString();

                // Comment sections are skipped entirely, including any SectionFiles they carry.
                if (string.Equals(sectionType, "comment", StringComparison.OrdinalIgnoreCase))
                    continue;

                var checksArray = section["Checks"] as JArray;
                if (checksArray != null)
                {
                    foreach (var check in checksArray)
                    {
                        var questionLabel = check["Label"]?.ToString();
                        var checkType = check["Type"]?.ToString();
                        var checkValue = check["Value"]?.ToString();

                        // A check with no label is dropped completely, even when its value holds
                        // file paths.
                        if (string.IsNullOrWhiteSpace(questionLabel)) continue;

                        // File-like checks add nothing to the checklist table; their paths only
                        // feed the media lists.
                        if (string.Equals(checkType, "file", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(checkType, "image", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(checkType, "photo", StringComparison.OrdinalIgnoreCase))
                        {
                            // The value may be a real JSON array or a string holding a JSON array.
                            // A string that cannot be parsed is ignored, so that check adds no
                            // media.
                            var pathsArray = check["Value"] as JArray;
                            if (pathsArray == null && !string.IsNullOrWhiteSpace(checkValue))
                            {
                                try { pathsArray = JArray.Parse(checkValue); } catch { }
                            }

                            if (pathsArray != null)
                            {
                                foreach (var p in pathsArray)
                                {
                                    // An object entry uses "Path", then "Url", then its own JSON
                                    // text; any other entry uses its text.
                                    var path = p is JObject ? (p["Path"]?.ToString() ?? p["Url"]?.ToString() ?? p.ToString()) : p.ToString();
                                    if (!string.IsNullOrWhiteSpace(path))
                                    {
                                        // Backslashes become forward slashes after the media
                                        // server URL is prepended. For example, a path of
                                        // "docs\a.PNG" becomes the media URL followed by
                                        // "docs/a.PNG".
                                        var fullUrl = $"{mediaServerUrl}{path}".Replace("\\", "/");
                                        // The category is chosen by the lowercased extension of
                                        // the raw path, so "a.PNG" counts as an image. A path with
                                        // no extension or an unlisted one falls through to
                                        // fileUrls.
                                        var ext = Path.GetExtension(path)?.ToLowerInvariant();
                                        if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".bmp" || ext == ".webp")
                                        {
                                            imageUrls.Add(fullUrl);
                                        }
                                        else if (ext == ".mp4" || ext == ".avi" || ext == ".mov" || ext == ".wmv" || ext == ".mkv")
                                        {
                                            videoUrls.Add(fullUrl);
                                        }
                                        else if (ext == ".mp3" || ext == ".wav" || ext == ".aac" || ext == ".ogg" || ext == ".m4a")
                                        {
                                            audioUrls.Add(fullUrl);
                                        }
                                        else
                                        {
                                            fileUrls.Add(fullUrl);
                                        }
                                    }
                                }
                            }
                        }
                        else if (!string.Equals(checkType, "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            // Every other non-comment type becomes one table row showing the
                            // value's text. A missing value shows as an empty cell.
                            var displayValue = checkValue ?? string.Empty;
                            if (string.Equals(checkType, "multiselect", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(checkType, "checkbox", StringComparison.OrdinalIgnoreCase))
                            {
                                var valArray = check["Value"] as JArray;
                                if (valArray != null)
                                {
                                    // Multiselect and checkbox arrays are flattened for display,
                                    // so ["A","B"] is shown as "A, B". A non-array value keeps its
                                    // plain text.
                                    displayValue = string.Join(", ", valArray.Select(v => v.ToString()));
                                }
                            }

                            checklistBuilder.Append("<tr>");
                            // Both the label and the value are HTML-encoded, so user text cannot
                            // add markup to the table.
                            checklistBuilder.Append(string.Format("<td class='key'>{0}</td>", HttpUtility.HtmlEncode(questionLabel)));
                            checklistBuilder.Append(string.Format("<td class='value'>{0}</td>", HttpUtility.HtmlEncode(displayValue)));
                            checklistBuilder.Append("</tr>");
                        }
                    }

                    // Also check section-level Files
                    var sectionFilesArray = section["SectionFiles"] as JArray;
                    // Section-level files are only reached when the section also has a Checks
                    // array. They use the same path selection and extension rules as file checks.
                    if (sectionFilesArray != null)
                    {
                        foreach (var f in sectionFilesArray)
                        {
                            var path = f is JObject ? (f["Path"]?.ToString() ?? f["Url"]?.ToString() ?? f.ToString()) : f.ToString();
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                var fullUrl = $"{mediaServerUrl}{path}".Replace("\\", "/");
                                var ext = Path.GetExtension(path)?.ToLowerInvariant();
                                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".bmp" || ext == ".webp")
                                {
                                    imageUrls.Add(fullUrl);
                                }
                                else if (ext == ".mp4" || ext == ".avi" || ext == ".mov" || ext == ".wmv" || ext == ".mkv")
                                {
                                    videoUrls.Add(fullUrl);
                                }
                                else if (ext == ".mp3" || ext == ".wav" || ext == ".aac" || ext == ".ogg" || ext == ".m4a")
                                {
                                    audioUrls.Add(fullUrl);
                                }
                                else
                                {
                                    fileUrls.Add(fullUrl);
                                }
                            }
                        }
                    }
                }
            }

            checklistHtml = checklistBuilder.ToString();
        }

       /// <summary>
       /// Returns an empty string for no images, which the caller shows as "NA". Otherwise it
       /// returns a wrapper of inline thumbnail blocks, each linking to its full image.
       /// </summary>
       private static string BuildImageAttachmentsHtml(List<string> imageUrls)
       {
            if (imageUrls == null || !imageUrls.Any()) return string.Empty;
            var sb = new StringBuilder();
            int counter = 1;
            sb.Append("<div style='width:100%; padding:0; border:none;'>");
            foreach (var rawUrl in imageUrls)
            {
                // The URL is attribute-encoded once and used for both href and src.
                var url = HttpUtility.HtmlAttributeEncode(rawUrl);
                sb.Append(
                   $"<div style='display:inline-block; margin:6px; vertical-align:top;'>" +
                   $"<a href='{url}' target='_blank' style='text-decoration:none; display:block;'>" +
                   $"<img src='{url}' alt='Image {counter++}' style='max-width:200px; max-height:200px; width:auto; height:auto; object-fit:contain; border:1px solid #eee; display:block;' />" +
                   $"</a>" +
                   $"</div>");
            }
            // The clearing div keeps the wrapper around the inline blocks from collapsing.
            sb.Append("<div style='clear:both;'></div>");
            sb.Append("</div>");
            return sb.ToString();
       }

       /// <summary>
       /// Produces one anchor per URL, labelled with the label and a running number such as "Audio
       /// 1" or "Audio 2". The anchors are appended back to back with nothing between them.
       /// </summary>
       private static string BuildLinkAttachmentsHtml(List<string> urls, string label)
       {
            // An empty result becomes "NA" in the caller.
            if (urls == null || !urls.Any()) return string.Empty;
            var sb = new StringBuilder();
            int counter = 1;
            foreach (var url in urls)
            {
                sb.Append($"<a href='{HttpUtility.HtmlAttributeEncode(url)}' class='bdm-audio-video-file' target='_blank'>{HttpUtility.HtmlEncode(label)} {counter++}</a>");
            }
            return sb.ToString();
       }

        /// <summary>
        /// Reads its own MEDIA_SERVER_URL setting rather than taking it as a parameter. Any parse
        /// or formatting error is logged and turned into an empty string, so the history never
        /// stops the PDF from being produced.
        /// </summary>
        private static string BuildTransitionHistoryHtml(string transitionHistoryJson)
        {
            if (string.IsNullOrWhiteSpace(transitionHistoryJson)) return string.Empty;
            try
            {
                // Each element must match the AuditLogTransitionHistoryDbo shape. JSON "null"
                // gives a null list, which is treated like an empty one.
                var history = JsonConvert.DeserializeObject<List<AuditLogTransitionHistoryDbo>>(transitionHistoryJson);
                if (history == null || !history.Any()) return string.Empty;

                var sb = new StringBuilder();
                var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                // Display in reverse chronological order (newest first)
                history = history.OrderByDescending(h => h.TransitionedAt).ToList();

                foreach (var entry in history)
                {
                    var dateStr = entry.TransitionedAt.HasValue
                        ? entry.TransitionedAt.Value.ToString("dd-MMM-yyyy hh:mm:ss tt")
                        : "NA";
                    // A missing user is shown as "System".
                    var user = entry.UserName ?? "System";
                    var state = entry.StateName ?? string.Empty;
                    var trigger = entry.Trigger ?? string.Empty;

                    // Each entry becomes one line in the form "date - user - trigger → state",
                    // with every part HTML-encoded.
                    sb.Append($"<p>{HttpUtility.HtmlEncode(dateStr)} - {HttpUtility.HtmlEncode(user)} - {HttpUtility.HtmlEncode(trigger)} → {HttpUtility.HtmlEncode(state)}</p>");

                    // Attachments are listed directly under the transition line they belong to.
                    if (entry.SectionFiles != null && entry.SectionFiles.HasValues)
                    {
                        var filesArray = entry.SectionFiles;
                        if (filesArray != null)
                        {
                            foreach (var f in filesArray)
                            {
                                // Unlike the checklist parsing, an object entry without "Path" or
                                // "Url" gives null and is skipped, instead of falling back to its
                                // JSON text.
                                var path = f is JObject ? (f["Path"]?.ToString() ?? f["Url"]?.ToString()) : f.ToString();
                                if (!string.IsNullOrWhiteSpace(path))
                                {
                                    var fullUrl = HttpUtility.HtmlAttributeEncode($"{mediaServerUrl}{path}".Replace("\\", "/"));
                                    var ext = Path.GetExtension(path)?.ToLowerInvariant();
                                    // Only jpg, jpeg, png and gif are shown inline here, so bmp
                                    // and webp files appear as plain "Attachment" links.
                                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif")
                                    {
                                        sb.Append($"<div style='display:inline-block; margin:6px;'><a href='{fullUrl}' target='_blank'><img src='{fullUrl}' style='max-width:180px; max-height:180px; object-fit:contain; border:1px solid #eee;' /></a></div>");
                                    }
                                    else
                                    {
                                        sb.Append($"<a href='{fullUrl}' target='_blank' class='bdm-audio-video-file'>Attachment</a>");
                                    }
                                }
                            }
                        }
                    }

                    // The line break keeps the next transition from running onto this entry's
                    // attachments.
                    sb.Append("<br>");
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Only the message is logged here, not the full exception.
                _logger.Error("Error parsing transition history: " + ex.Message);
                return string.Empty;
            }
        }
    }
}

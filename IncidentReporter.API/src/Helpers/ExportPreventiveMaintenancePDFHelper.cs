/*
 * Turns one preventive maintenance record into a PDF by picking an HTML template, building HTML
 * fragments from the record's JSON checklist and from a transition-history JSON string, and
 * passing the filled placeholders to an external PDF generator. ParseChecksForPdf walks the
 * checklist sections. It sends each check to AppendCheckForPdf, which writes table rows or passes
 * file-type values to AddAttachmentUrls, and that method sorts media URLs into four lists by
 * extension. The two attachment builders then turn those lists into HTML. Any exception in the
 * export is logged and swallowed, so callers never see it.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.PreventiveMaintenance;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace IncidentReporter.API.Helpers
{
    public class ExportPreventiveMaintenancePDFHelper
    {
        #region Static members
        /// <summary>
        /// Gets only the exception message, while the named "ExceptionLogger" below gets the whole
        /// exception object.
        /// </summary>
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        #endregion

        /// <summary>
        /// Writes the PDF to outputAbsoluteFilePath through the generator call at the end; because
        /// every exception is caught and logged here, the caller gets no error signal from a failed
        /// export.
        /// </summary>
        public static void ExportPreventiveMaintenancePDF(PreventiveMaintenanceResponseDto maintenance, string organisationName, string organisationBannerRelativePath, string outputAbsoluteFilePath, string moduleCustomName, string transitionHistoryJson)
        {
            try
            {
                string telmevo_base_folder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
                string export_pdf_executable_relative_path = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
                // Plain string concatenation rather than Path.Combine, so the separator between
                // the base folder and the relative path must already be present in one of the two
                // settings.
                string export_pdf_executable_absolute_filepath = telmevo_base_folder + export_pdf_executable_relative_path;
                string pdf_templates_root_relative_folder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
                // Only the file name of the configured template is kept, so the same name can be
                // looked up in each of the three candidate folders below.
                string export_preventive_maintenance_pdf_template_filename = Path.GetFileName(ConfigurationManager.AppSettings["EXPORT_PREVENTIVE_MAINTENANCE_PDF_TEMPLATE"]);
                // First candidate is
                // base/templatesRoot/organisationId/PreventiveMaintenance/templateName; the
                // Replace removes the space, giving the folder name "PreventiveMaintenance".
                string pdf_template_absolute_filepath = Path.Combine(telmevo_base_folder, pdf_templates_root_relative_folder, maintenance.OrganisationId.ToString(), "Preventive Maintenance".Replace(" ", string.Empty), export_preventive_maintenance_pdf_template_filename);

                //if client pdf template not found, use default template inside client organisation folder
                if (!File.Exists(pdf_template_absolute_filepath))
                {
                    // Second candidate drops the module subfolder and looks directly in the
                    // organisation's folder.
                    pdf_template_absolute_filepath = Path.Combine(telmevo_base_folder, pdf_templates_root_relative_folder, maintenance.OrganisationId.ToString(), export_preventive_maintenance_pdf_template_filename);
                }

                //if client default template not found, use telmevo default template
                string templates_relative_folder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];
                if (!File.Exists(pdf_template_absolute_filepath))
                {
                    // Third candidate is the shared templates folder; no existence check follows,
                    // so this path is used whether or not the file is there.
                    pdf_template_absolute_filepath = Path.Combine(telmevo_base_folder, templates_relative_folder, export_preventive_maintenance_pdf_template_filename);
                }

                string product_logo_relative_path = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
                string telmevo_base_link = ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"];
                string product_support_email = ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"];
                string media_server_url = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                // Parse checks
                string pmChecksHtml = string.Empty;
                // Empty lists keep the builders below working when Checks is null; when it is set,
                // ParseChecksForPdf replaces all four through its out parameters.
                List<string> imageUrls = new List<string>();
                List<string> videoUrls = new List<string>();
                List<string> audioUrls = new List<string>();
                List<string> fileUrls = new List<string>();

                if (maintenance.Checks != null)
                {
                    // The parser works on a deep copy, so the JToken held by the DTO is not
                    // touched.
                    ParseChecksForPdf(maintenance.Checks.DeepClone(), media_server_url, out pmChecksHtml, out imageUrls, out videoUrls, out audioUrls, out fileUrls);
                }

                string imagesHtml = BuildImageAttachmentsHtml(imageUrls);
                string videosHtml = BuildLinkAttachmentsHtml(videoUrls, "Video");
                string audiosHtml = BuildLinkAttachmentsHtml(audioUrls, "Audio");
                string filesHtml = BuildLinkAttachmentsHtml(fileUrls, "File");

                // Returns an empty string for missing, empty or unparseable JSON, which the
                // placeholder list turns into "NA".
                string transitionsHtml = BuildTransitionHistoryHtml(transitionHistoryJson);

                string organisationBannerHtmlDiv = string.Empty;
                if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
                {
                    // The whole URL is HTML-encoded because it goes inside single-quoted href and
                    // src attributes; WebUtility.HtmlEncode also encodes the apostrophe.
                    string fullBannerLink = WebUtility.HtmlEncode($"{media_server_url}{organisationBannerRelativePath}");
                    organisationBannerHtmlDiv = "<div style='display:block; clear:both; overflow:auto;'><a href='" + fullBannerLink + "' target='_blank'><img src='" + fullBannerLink + "' alt='Organisation Banner' style='float:left; width:200px; height:auto;'></a></div>";
                }
                else
                {
                    // With no banner path, the organisation name is shown as a heading instead of
                    // an image.
                    organisationBannerHtmlDiv = $"<h2 style='clear:both;'>{WebUtility.HtmlEncode(organisationName)}</h2>";
                }

                // Plain text values are HTML-encoded and fall back to "NA", while the prebuilt
                // HTML fragments go in as they are. DueDateRow is either a whole table row or
                // nothing, so the row disappears when there is no due date, and Checklist is left
                // empty rather than "NA".
                List<ContentMetaData> contentMetaDatas = new List<ContentMetaData>
                {
                    new ContentMetaData { Placeholder = "OrganisationBanner",       Content = organisationBannerHtmlDiv },
                    new ContentMetaData { Placeholder = "ProductLogo",              Content = product_logo_relative_path },
                    new ContentMetaData { Placeholder = "ModuleCustomName",         Content = WebUtility.HtmlEncode(moduleCustomName) },
                    new ContentMetaData { Placeholder = "Organisation",             Content = string.IsNullOrWhiteSpace(organisationName) ? "NA" : WebUtility.HtmlEncode(organisationName) },
                    new ContentMetaData { Placeholder = "PreventiveMaintenanceUID", Content = string.IsNullOrWhiteSpace(maintenance.Uid) ? "NA" : WebUtility.HtmlEncode(maintenance.Uid) },
                    new ContentMetaData { Placeholder = "Status",                   Content = string.IsNullOrWhiteSpace(maintenance.MaintenanceState) ? "NA" : WebUtility.HtmlEncode(maintenance.MaintenanceState) },
                    new ContentMetaData { Placeholder = "DueDateRow",               Content = maintenance.DueDate == null? string.Empty : $"<tr><td class='key'>Due Date</td><td class='value'>{maintenance.DueDate.Value.ToString("dd-MMM-yyyy")}</td></tr>" },
                    new ContentMetaData { Placeholder = "Site",                     Content = string.IsNullOrWhiteSpace(maintenance.SiteName) ? "NA" : WebUtility.HtmlEncode(maintenance.SiteName) },
                    new ContentMetaData { Placeholder = "CategoryName",             Content = string.IsNullOrWhiteSpace(maintenance.CategoryName) ? "NA" : WebUtility.HtmlEncode(maintenance.CategoryName) },
                    new ContentMetaData { Placeholder = "InitiatedByName",          Content = string.IsNullOrWhiteSpace(maintenance.CreatedByName) ? "NA" : WebUtility.HtmlEncode(maintenance.CreatedByName) },
                    new ContentMetaData { Placeholder = "Checklist",                Content = string.IsNullOrWhiteSpace(pmChecksHtml) ? string.Empty : pmChecksHtml },
                    new ContentMetaData { Placeholder = "Images",                   Content = string.IsNullOrWhiteSpace(imagesHtml) ? "NA" : imagesHtml },
                    new ContentMetaData { Placeholder = "Videos",                   Content = string.IsNullOrWhiteSpace(videosHtml) ? "NA" : videosHtml },
                    new ContentMetaData { Placeholder = "Audios",                   Content = string.IsNullOrWhiteSpace(audiosHtml) ? "NA" : audiosHtml },
                    new ContentMetaData { Placeholder = "Files",                    Content = string.IsNullOrWhiteSpace(filesHtml) ? "NA" : filesHtml },
                    new ContentMetaData { Placeholder = "CreatedOn",                Content = (maintenance.CreatedOn == default(DateTime)) ? "NA" : maintenance.CreatedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") },
                    new ContentMetaData { Placeholder = "ModifiedOn",               Content = (maintenance.ModifiedOn == default(DateTime)) ? "NA" : maintenance.ModifiedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") },
                    new ContentMetaData { Placeholder = "TransitionHistory",        Content = string.IsNullOrWhiteSpace(transitionsHtml) ? "NA" : transitionsHtml },
                    new ContentMetaData { Placeholder = "PortalUrl",                Content = string.IsNullOrWhiteSpace(telmevo_base_link) ? "NA" : telmevo_base_link },
                    new ContentMetaData { Placeholder = "OrganisationId",           Content = maintenance.OrganisationId.ToString() },
                    new ContentMetaData { Placeholder = "PreventiveMaintenanceId",  Content = maintenance.Id.ToString() },
                    new ContentMetaData { Placeholder = "ProductSupportEmail",      Content = string.IsNullOrWhiteSpace(product_support_email) ? "NA" : product_support_email },
                };

                // The generator gets the executable path, the resolved template, the placeholder
                // list and the target path, and it writes the output file.
                PdfDocumentGenerator.GeneratePdfByTemplate(export_pdf_executable_absolute_filepath, pdf_template_absolute_filepath, contentMetaDatas, outputAbsoluteFilePath);
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex.Message);
                _exceptionLogger.Error(ex);
            }
        }

        /// <summary>
        /// Expects an object with a "Sections" array, where each section may hold "Checks" and
        /// "SectionFiles" arrays. The out parameters are assigned before the early return because
        /// C# requires every out value to be set. With no Sections array, the result is an empty
        /// checklist and four empty lists.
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

            // Every element is cast to JObject, so a non-object section throws, and the caller's
            // catch ends the whole export.
            foreach (JObject section in sections)
            {
                // Sections of type "comment" (any letter case) are skipped completely, including
                // their files.
                if (string.Equals(section["SectionType"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                    continue;

                JArray checks = section["Checks"] as JArray;
                if (checks != null)
                {
                    foreach (JToken checkToken in checks)
                    {
                        // Rows are appended in section order and then check order, and that is the
                        // order of the rows in the PDF table.
                        AppendCheckForPdf((JObject)checkToken, mediaServerUrl, sb, imageUrls, videoUrls, audioUrls, fileUrls);
                    }
                }
                // A section's own files are added after the attachments from its checks, so URL
                // numbering follows the document order.
                AddAttachmentUrls(section["SectionFiles"] as JArray, mediaServerUrl, imageUrls, videoUrls, audioUrls, fileUrls);
            }

            checklistHtml = sb.ToString();
        }

        /// <summary>
        /// Either appends one key/value table row to sb or, for file-type checks, adds URLs to the
        /// lists and writes no row.
        /// </summary>
        private static void AppendCheckForPdf(JObject check, string mediaServerUrl, StringBuilder sb, List<string> imageUrls, List<string> videoUrls, List<string> audioUrls, List<string> fileUrls)
        {
            string label = check["Label"]?.ToString();
            string type = check["Type"]?.ToString();
            string rawValue = check["Value"]?.ToString();

            // Checks with no label, or of type "comment", produce nothing at all.
            if (string.IsNullOrWhiteSpace(label) || string.Equals(type, "comment", StringComparison.OrdinalIgnoreCase))
                return;

            if (string.Equals(type, "file", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "image", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "photo", StringComparison.OrdinalIgnoreCase))
            {
                // The value may already be a JSON array, or a string that holds a JSON array. A
                // string that fails to parse is silently ignored, so that check adds no
                // attachments.
                JArray filesArray = check["Value"] as JArray;
                if (filesArray == null && !string.IsNullOrWhiteSpace(rawValue))
                {
                    try { filesArray = JArray.Parse(rawValue); } catch { }
                }
                AddAttachmentUrls(filesArray, mediaServerUrl, imageUrls, videoUrls, audioUrls, fileUrls);
                return;
            }

            // A null Value shows as an empty cell. For an array value, the elements are joined, so
            // ["A","B"] displays as "A, B".
            string displayValue = rawValue ?? string.Empty;
            JArray valueArray = check["Value"] as JArray;
            if (valueArray != null)
            {
                displayValue = string.Join(", ", valueArray.Select(v => v.ToString()));
            }

            sb.Append("<tr>");
            // Label and value are both encoded because they come straight from the checklist JSON.
            sb.Append($"<td class='key'>{WebUtility.HtmlEncode(label)}</td>");
            sb.Append($"<td class='value'>{WebUtility.HtmlEncode(displayValue)}</td>");
            sb.Append("</tr>");
        }

        /// <summary>
        /// Each element may be an object, where "Path" is preferred over "Url", or a bare string.
        /// Blank entries are skipped, and duplicates are kept.
        /// </summary>
        private static void AddAttachmentUrls(JArray files, string mediaServerUrl, List<string> imageUrls, List<string> videoUrls, List<string> audioUrls, List<string> fileUrls)
        {
            if (files == null)
                return;

            foreach (JToken fileToken in files)
            {
                JObject fileObj = fileToken as JObject;
                string relativePath = fileObj != null
                    ? (fileObj["Path"]?.ToString() ?? fileObj["Url"]?.ToString())
                    : fileToken.ToString();

                if (string.IsNullOrWhiteSpace(relativePath))
                    continue;

                // The backslash replacement covers the whole joined string, server URL included,
                // so "uploads\a.JPG" becomes "uploads/a.JPG" after the server prefix.
                string fullUrl = $"{mediaServerUrl}{relativePath}".Replace("\\", "/");
                // The extension comes from the relative path and is lower-cased, so ".JPG" matches
                // ".jpg" and the file lands in the image list.
                string ext = Path.GetExtension(relativePath)?.ToLowerInvariant();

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
                    // Unknown extensions, and paths with no extension, fall through to the generic
                    // file list.
                    fileUrls.Add(fullUrl);
                }
            }
        }

        /// <summary>
        /// Returns an empty string for no images, which the caller shows as "NA"; otherwise it
        /// builds one wrapper div holding a clickable thumbnail per URL.
        /// </summary>
        private static string BuildImageAttachmentsHtml(List<string> imageUrls)
        {
            if (imageUrls == null || !imageUrls.Any())
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            int idx = 1;
            sb.Append("<div style='width:100%; padding:0; border:none;'>");
            foreach (string rawUrl in imageUrls)
            {
                // The raw URL is encoded once here, before use in the attribute; the attachment
                // lists hold unencoded URLs.
                string url = WebUtility.HtmlEncode(rawUrl);
                // idx numbers the alt text from 1 in list order, giving "Image 1", "Image 2" and
                // so on.
                sb.Append($"<div style='display:inline-block; margin:6px; vertical-align:top;'><a href='{url}' target='_blank' style='text-decoration:none; display:block;'><img src='{url}' alt='Image {idx++}' style='max-width:200px; max-height:200px; width:auto; height:auto; object-fit:contain; border:1px solid #eee; display:block;' /></a></div>");
            }
            sb.Append("<div style='clear:both;'></div></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds numbered links such as "Video 1", "Video 2" for each URL, or an empty string when
        /// the list is null or empty.
        /// </summary>
        private static string BuildLinkAttachmentsHtml(List<string> urls, string label)
        {
            if (urls == null || !urls.Any())
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            int idx = 1;
            foreach (string url in urls)
            {
                sb.Append($"<a href='{WebUtility.HtmlEncode(url)}' class='maintenance-audio-video-file' target='_blank'>{WebUtility.HtmlEncode(label)} {idx++}</a>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Deserialises the JSON into transition records and renders one paragraph per record.
        /// </summary>
        private static string BuildTransitionHistoryHtml(string transitionHistoryJson)
        {
            if (string.IsNullOrWhiteSpace(transitionHistoryJson))
                return string.Empty;

            try
            {
                var transitions = JsonConvert.DeserializeObject<List<AuditLogTransitionHistoryDbo>>(transitionHistoryJson);
                if (transitions == null || !transitions.Any())
                    return string.Empty;

                StringBuilder sb = new StringBuilder();
                // Newest transitions come first; records with no TransitionedAt sort last, because
                // null ranks lowest for nullable DateTime, and they show "NA".
                transitions = transitions.OrderByDescending(h => h.TransitionedAt).ToList();
                foreach (var transition in transitions)
                {
                    string date = transition.TransitionedAt.HasValue ? transition.TransitionedAt.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : "NA";
                    // A missing user name is shown as "System", and a missing trigger or state as
                    // empty text.
                    string userName = transition.UserName ?? "System";
                    string toState = transition.StateName ?? string.Empty;
                    string trigger = transition.Trigger ?? string.Empty;
                    // The literal "-&gt;" makes each line read "date - user - trigger -> state".
                    sb.Append($"<p>{date} - {WebUtility.HtmlEncode(userName)} - {WebUtility.HtmlEncode(trigger)} -&gt; {WebUtility.HtmlEncode(toState)}</p>");
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                // On a parse error, only the message is logged and an empty string is returned, so
                // the PDF shows "NA" for the history.
                _logger.Error("Error parsing transition history: " + ex.Message);
                return string.Empty;
            }
        }
    }
}

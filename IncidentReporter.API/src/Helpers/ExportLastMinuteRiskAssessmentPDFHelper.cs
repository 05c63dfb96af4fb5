/*
 * Fills a PDF template with the details of one last-minute risk assessment and has an external
 * executable write the PDF to a given path. The entry method reads paths and links from app
 * settings and picks the template through a chain of folder fallbacks. It then turns the
 * assessment's Checks JSON into checklist table rows and sorted attachment lists, and turns a
 * separate transition-history JSON string into HTML. Finally it maps every value to a named
 * placeholder. The helper methods are private and static, share no state, and each returns an
 * empty string where it has nothing to show, which the entry method then turns into "NA".
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.LastMinuteRiskAssessment;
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
using DTOResponse = IncidentReporter.DAL.Models.DTOs.LastMinuteRiskAssessment;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Stateless helper; everything runs through the static entry method, so it can be called
    /// concurrently without setup.
    /// </summary>
    public class ExportLastMinuteRiskAssessmentPDFHelper
    {
        /// <summary>
        /// Gets only exception messages and transition-history parse errors; the full exception
        /// objects go to the ExceptionLogger logger below.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Every exception is logged and swallowed, so the caller gets no signal from this method
        /// when generation fails and must check for the output file itself.
        /// </summary>
        public static void ExportLastMinuteRiskAssessmentPDF(
            DTOResponse.LastMinuteRiskAssessmentResponseDto lastMinuteRiskAssessment,
            string organisationName,
            string organisationBannerRelativePath,
            string outputAbsoluteFilePath,
            string moduleCustomName,
            string transitionHistoryJson)
        {
            try
            {
                string apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
                string executableRelativePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
                // Plain string concatenation, not Path.Combine, so the configured base folder or
                // relative path must supply the directory separator between them.
                string executableFilePath = apiBaseFolder + executableRelativePath;

                string pdfTemplatesRootFolder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
                // Path.GetFileName drops any folder part of the configured template setting, so
                // only its file name is used in the lookups below.
                string templateFileName = Path.GetFileName(ConfigurationManager.AppSettings["EXPORT_LAST_MINUTE_RISK_ASSESSMENT_PDF_TEMPLATE"]);

                // First candidate is an organisation-specific subfolder: with base "C:\api", root
                // "Templates" and organisation 12 this gives
                // "C:\api\Templates\12\LastMinuteRiskAssessment\<template>". If a later segment is
                // a rooted path, Path.Combine discards the earlier ones.
                string templateFilePath = Path.Combine(
                    apiBaseFolder,
                    pdfTemplatesRootFolder,
                    lastMinuteRiskAssessment.OrganisationId.ToString(),
                    "Last Minute Risk Assessment".Replace(" ", string.Empty),
                    templateFileName
                );
                if (!File.Exists(templateFilePath))
                {
                    // Second candidate drops the module subfolder and looks directly in the
                    // organisation's template folder.
                    templateFilePath = Path.Combine(apiBaseFolder, pdfTemplatesRootFolder, lastMinuteRiskAssessment.OrganisationId.ToString(), templateFileName);
                }
                string templatesFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];
                if (!File.Exists(templateFilePath))
                {
                    // Last fallback is the shared templates folder; this path is not checked for
                    // existence before it is handed to the generator.
                    templateFilePath = Path.Combine(apiBaseFolder, templatesFolder, templateFileName);
                }
                string productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
                string portalUrl = ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"];
                string supportEmail = ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"];
                // Prefix that is concatenated directly with stored relative paths for the banner
                // and all attachments, so its trailing separator has to match how those paths are
                // stored.
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                // Parse checklist and attachments from responses/checks
                string checklistHtml = string.Empty;
                // These start empty so that, when Checks is null, all attachment builders return
                // empty strings and the placeholders become "NA".
                List<string> imageUrls = new List<string>();
                List<string> videoUrls = new List<string>();
                List<string> audioUrls = new List<string>();
                List<string> fileUrls = new List<string>();

                if (lastMinuteRiskAssessment.Checks != null)
                {
                    // Checks may hold either raw JSON text or an already-deserialized object.
                    // Malformed text makes JToken.Parse throw, and the outer catch then skips PDF
                    // generation.
                    JToken checksToken = lastMinuteRiskAssessment.Checks is string checksStr
                        ? JToken.Parse(checksStr)
                        : JToken.FromObject(lastMinuteRiskAssessment.Checks);
                    // The out parameters replace the lists created above with the ones the parser
                    // fills.
                    ParseChecksForPdf(checksToken, mediaServerUrl, out checklistHtml, out imageUrls, out videoUrls, out audioUrls, out fileUrls);
                }

                // Build HTML fragments for attachments
                string imagesHtml = BuildImageAttachmentsHtml(imageUrls);
                // The label becomes the visible link text, so videos render as "Video 1", "Video
                // 2" and so on.
                string videosHtml = BuildLinkAttachmentsHtml(videoUrls, "Video");
                string audiosHtml = BuildLinkAttachmentsHtml(audioUrls, "Audio");
                string filesHtml = BuildLinkAttachmentsHtml(fileUrls, "File");

                // Build transition history HTML
                string transitionHistoryHtml = BuildTransitionHistoryHtml(transitionHistoryJson);

                string organisationBanner = string.Empty;
                if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
                {
                    // HTML-encoded because the URL is placed inside single-quoted href and src
                    // attributes, and encoding escapes quotes as well as angle brackets.
                    string organisationBannerAbsoluteUrl = WebUtility.HtmlEncode(string.Format("{0}{1}", mediaServerUrl, organisationBannerRelativePath));
                    organisationBanner = "<div style='display:block; clear:both; overflow:auto;'><a href='" + organisationBannerAbsoluteUrl + "' target='_blank'><img src='" + organisationBannerAbsoluteUrl + "' alt='Organisation Banner' style='float:left; width:200px; height:auto;'></a></div>";
                }
                else
                {
                    // Without a banner path, the organisation name is shown as an encoded heading
                    // instead of an image.
                    organisationBanner = string.Format("<h2 style='clear:both;'>{0}</h2>", WebUtility.HtmlEncode(organisationName));
                }

                // Each Placeholder name must match a placeholder in the chosen template. Blank
                // values become "NA", except Checklist, which falls back to an empty string.
                // ProductLogo, PortalUrl and ProductSupportEmail come from configuration and are
                // inserted without HTML encoding. ModuleCustomName is encoded but has no "NA"
                // fallback. Dates equal to default(DateTime) count as missing, and the rest use a
                // 12-hour clock with an AM/PM marker and current-culture month abbreviations.
                List<ContentMetaData> contents = new List<ContentMetaData>
                {
                    new ContentMetaData { Placeholder = "OrganisationBanner", Content = organisationBanner },
                    new ContentMetaData { Placeholder = "ProductLogo", Content = productLogo },
                    new ContentMetaData { Placeholder = "ModuleCustomName", Content = WebUtility.HtmlEncode(moduleCustomName) },
                    new ContentMetaData { Placeholder = "Organisation", Content = string.IsNullOrWhiteSpace(organisationName) ? "NA" : WebUtility.HtmlEncode(organisationName) },
                    new ContentMetaData { Placeholder = "LastMinuteRiskAssessmentUID", Content = string.IsNullOrWhiteSpace(lastMinuteRiskAssessment.Uid) ? "NA" : WebUtility.HtmlEncode(lastMinuteRiskAssessment.Uid) },
                    new ContentMetaData { Placeholder = "Status", Content = string.IsNullOrWhiteSpace(lastMinuteRiskAssessment.LastMinuteRiskAssessmentStatusName) ? "NA" : WebUtility.HtmlEncode(lastMinuteRiskAssessment.LastMinuteRiskAssessmentStatusName) },
                    new ContentMetaData { Placeholder = "Site", Content = string.IsNullOrWhiteSpace(lastMinuteRiskAssessment.SiteName) ? "NA" : WebUtility.HtmlEncode(lastMinuteRiskAssessment.SiteName) },
                    new ContentMetaData { Placeholder = "CategoryName", Content = string.IsNullOrWhiteSpace(lastMinuteRiskAssessment.CategoryName) ? "NA" : WebUtility.HtmlEncode(lastMinuteRiskAssessment.CategoryName) },
                    new ContentMetaData { Placeholder = "InitiatedByName", Content = string.IsNullOrWhiteSpace(lastMinuteRiskAssessment.InitiatedByName) ? "NA" : WebUtility.HtmlEncode(lastMinuteRiskAssessment.InitiatedByName) },
                    new ContentMetaData { Placeholder = "Checklist", Content = string.IsNullOrWhiteSpace(checklistHtml) ? string.Empty : checklistHtml },
                    new ContentMetaData { Placeholder = "Images", Content = string.IsNullOrWhiteSpace(imagesHtml) ? "NA" : imagesHtml },
                    new ContentMetaData { Placeholder = "Videos", Content = string.IsNullOrWhiteSpace(videosHtml) ? "NA" : videosHtml },
                    new ContentMetaData { Placeholder = "Audios", Content = string.IsNullOrWhiteSpace(audiosHtml) ? "NA" : audiosHtml },
                    new ContentMetaData { Placeholder = "Files", Content = string.IsNullOrWhiteSpace(filesHtml) ? "NA" : filesHtml },
                    new ContentMetaData { Placeholder = "CreatedOn", Content = lastMinuteRiskAssessment.CreatedOn == default(DateTime) ? "NA" : lastMinuteRiskAssessment.CreatedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") },
                    new ContentMetaData { Placeholder = "ModifiedOn", Content = lastMinuteRiskAssessment.ModifiedOn == default(DateTime) ? "NA" : lastMinuteRiskAssessment.ModifiedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") },
                    new ContentMetaData { Placeholder = "TransitionHistory", Content = string.IsNullOrWhiteSpace(transitionHistoryHtml) ? "NA" : transitionHistoryHtml },
                    new ContentMetaData { Placeholder = "PortalUrl", Content = string.IsNullOrWhiteSpace(portalUrl) ? "NA" : portalUrl },
                    new ContentMetaData { Placeholder = "OrganisationId", Content = lastMinuteRiskAssessment.OrganisationId.ToString() },
                    new ContentMetaData { Placeholder = "LastMinuteRiskAssessmentId", Content = lastMinuteRiskAssessment.Id.ToString() },
                    new ContentMetaData { Placeholder = "ProductSupportEmail", Content = string.IsNullOrWhiteSpace(supportEmail) ? "NA" : supportEmail }
                };

                // Template, placeholder contents and output path go to the document generator
                // together with the configured executable path.
                PdfDocumentGenerator.GeneratePdfByTemplate(executableFilePath, templateFilePath, contents, outputAbsoluteFilePath);
            }
            catch (Exception ex)
            {
                // The message goes to the class log and the whole exception, including its stack
                // trace, to ExceptionLogger.
                _logger.Error(ex.Message);
                _exceptionLogger.Error(ex);
            }
        }

        /// <summary>
        /// Parses Checks JSON and extracts:
        /// 1. A 2-column HTML table (Field | Value) for each form field
        /// 2. Separate lists of image URLs, video URLs, audio URLs, and file URLs found in Responses and SectionFiles
        /// </summary>
        private static void ParseChecksForPdf(
            JToken checksToken,
            string mediaServerUrl,
            out string checklistHtml,
            out List<string> imageUrls,
            out List<string> videoUrls,
            out List<string> audioUrls,
            out List<string> fileUrls)
        {
            // All out parameters are assigned before the early return below, as C# requires on
            // every exit path.
            StringBuilder tableRows = new StringBuilder();
            imageUrls = new List<string>();
            videoUrls = new List<string>();
            audioUrls = new List<string>();
            fileUrls = new List<string>();

            // With no Sections array the checklist is empty and all attachment lists stay empty.
            JArray sections = checksToken["Sections"] as JArray;
            if (sections == null)
            {
                checklistHtml = string.Empty;
                return;
            }

            // Every element of Sections must be a JSON object, otherwise the foreach cast throws
            // and the exception reaches the caller's catch, which skips the PDF.
            foreach (JObject section in sections)
            {
                string sectionName = section["SectionName"]?.ToString();
                string sectionType = section["SectionType"]?.ToString();

                // Skip comment sections
                if (string.Equals(sectionType, "comment", StringComparison.OrdinalIgnoreCase))
                    continue;

                JArray checks = section["Checks"] as JArray;
                // SectionFiles are read only inside this block, so a section without a Checks
                // array adds no attachments.
                if (checks != null)
                {
                    foreach (JObject check in checks)
                    {
                        string fieldLabel = check["Label"]?.ToString();
                        string fieldType = check["Type"]?.ToString();
                        // For an array or object Value, ToString yields indented JSON text; the
                        // array branches below read check["Value"] directly to avoid relying on
                        // that text.
                        string value = check["Value"]?.ToString();

                        // A check without a label is skipped entirely, including any attachments
                        // it holds.
                        if (string.IsNullOrWhiteSpace(fieldLabel))
                            continue;

                        // Handle file-type fields (attachments)
                        if (string.Equals(fieldType, "file", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(fieldType, "image", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(fieldType, "photo", StringComparison.OrdinalIgnoreCase))
                        {
                            // File fields may store their list as a JSON array or as a string
                            // containing one. A string that does not parse is ignored, and the
                            // field then contributes nothing.
                            JArray files = check["Value"] as JArray;
                            if (files == null && !string.IsNullOrWhiteSpace(value))
                            {
                                try { files = JArray.Parse(value); } catch { }
                            }

                            if (files != null)
                            {
                                foreach (JToken file in files)
                                {
                                    // Object entries prefer Path, then Url, then the object's own
                                    // JSON text. For example, {"Path":"up/a.png"} yields
                                    // "up/a.png".
                                    string filePath = file.Type == JTokenType.Object
                                        ? file["Path"]?.ToString() ?? file["Url"]?.ToString() ?? file.ToString()
                                        : file.ToString();
                                    if (string.IsNullOrWhiteSpace(filePath))
                                        continue;

                                    string absoluteUrl = string.Format("{0}{1}", mediaServerUrl, filePath).Replace("\\", "/");
                                    string ext = Path.GetExtension(filePath)?.ToLowerInvariant();

                                    // Lowercased extension decides the bucket; an unknown
                                    // extension or none at all puts the URL in the generic file
                                    // list.
                                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".bmp" || ext == ".webp")
                                        imageUrls.Add(absoluteUrl);
                                    else if (ext == ".mp4" || ext == ".avi" || ext == ".mov" || ext == ".wmv" || ext == ".mkv")
                                        videoUrls.Add(absoluteUrl);
                                    else if (ext == ".mp3" || ext == ".wav" || ext == ".aac" || ext == ".ogg" || ext == ".m4a")
                                        audioUrls.Add(absoluteUrl);
                                    else
                                        fileUrls.Add(absoluteUrl);
                                }
                            }
                            // Attachment fields never become table rows, even when they yield no
                            // URLs.
                            continue;
                        }

                        // Skip comment fields
                        if (string.Equals(fieldType, "comment", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Regular field — add as table row
                        string fieldValue = value ?? string.Empty;

                        // Handle multiselect: value could be an array
                        if (string.Equals(fieldType, "multiselect", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(fieldType, "checkbox", StringComparison.OrdinalIgnoreCase))
                        {
                            // For multiselect and checkbox fields, array values are joined as "a,
                            // b". Any other array-valued type keeps the JSON text from value.
                            JArray arr = check["Value"] as JArray;
                            if (arr != null)
                            {
                                fieldValue = string.Join(", ", arr.Select(v => v.ToString()));
                            }
                        }

                        // Only <tr> rows are produced with no surrounding table element. Label and
                        // value are HTML-encoded, so markup in answers shows as text.
                        tableRows.Append("<tr>");
                        tableRows.Append(string.Format("<td class='key'>{0}</td>", WebUtility.HtmlEncode(fieldLabel)));
                        tableRows.Append(string.Format("<td class='value'>{0}</td>", WebUtility.HtmlEncode(fieldValue)));
                        tableRows.Append("</tr>");
                    }

                    // Also parse SectionFiles for additional attachments
                    JArray sectionFiles = section["SectionFiles"] as JArray;
                    if (sectionFiles != null)
                    {
                        foreach (JToken file in sectionFiles)
                        {
                            // Same path extraction and extension bucketing as the file fields
                            // above, applied to files attached to the section itself.
                            string filePath = file.Type == JTokenType.Object
                                ? file["Path"]?.ToString() ?? file["Url"]?.ToString() ?? file.ToString()
                                : file.ToString();
                            if (string.IsNullOrWhiteSpace(filePath))
                                continue;

                            string absoluteUrl = string.Format("{0}{1}", mediaServerUrl, filePath).Replace("\\", "/");
                            string ext = Path.GetExtension(filePath)?.ToLowerInvariant();

                            if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".bmp" || ext == ".webp")
                                imageUrls.Add(absoluteUrl);
                            else if (ext == ".mp4" || ext == ".avi" || ext == ".mov" || ext == ".wmv" || ext == ".mkv")
                                videoUrls.Add(absoluteUrl);
                            else if (ext == ".mp3" || ext == ".wav" || ext == ".aac" || ext == ".ogg" || ext == ".m4a")
                                audioUrls.Add(absoluteUrl);
                            else
                                fileUrls.Add(absoluteUrl);
                        }
                    }
                }
            }

            // An empty string when no rows were added, for example when every section is a comment
            // section or every check is an attachment.
            checklistHtml = tableRows.ToString();
        }

        /// <summary>
        /// Builds HTML for inline image attachments -- clickable thumbnails in an inline-block layout
        /// </summary>
        private static string BuildImageAttachmentsHtml(List<string> imageUrls)
        {
            // Returning empty lets the entry method show "NA" for the Images placeholder.
            if (imageUrls == null || !imageUrls.Any())
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            // Numbering starts at 1 and the post-increment below advances it per image, giving alt
            // texts "Image 1", "Image 2".
            int imgIndex = 1;
            sb.Append("<div style='width:100%; padding:0; border:none;'>");
            foreach (string url in imageUrls)
            {
                // The stored URLs are raw, so encoding happens here before they go into
                // single-quoted attributes.
                string encodedUrl = WebUtility.HtmlEncode(url);
                sb.Append("<div style='display:inline-block; margin:6px; vertical-align:top;'>");
                sb.Append("<a href='" + encodedUrl + "' target='_blank' style='text-decoration:none; display:block;'>");
                sb.Append("<img src='" + encodedUrl + "' alt='Image " + imgIndex++ + "' ");
                sb.Append("style='max-width:200px; max-height:200px; width:auto; height:auto; object-fit:contain; border:1px solid #eee; display:block;' />");
                sb.Append("</a>");
                sb.Append("</div>");
            }
            // Closes the row of inline-block thumbnails so following template content starts below
            // them.
            sb.Append("<div style='clear:both;'></div>");
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds HTML for clickable link attachments (videos, audios, files)
        /// </summary>
        private static string BuildLinkAttachmentsHtml(List<string> urls, string label)
        {
            // Empty output lets the entry method substitute "NA".
            if (urls == null || urls.Count == 0)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            int idx = 1;
            foreach (string url in urls)
            {
                // Links are concatenated with no separator between them; any spacing comes from
                // the bdm-audio-video-file class in the template. The label is not encoded, so
                // callers pass only the fixed literals used above.
                sb.Append("<a href='" + WebUtility.HtmlEncode(url) + "' class='bdm-audio-video-file' target='_blank'>" + label + " " + idx++ + "</a>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds HTML for transition history -- each entry shows datetime - name - trigger - new state,
        /// with attachment thumbnails/clickable links for entries that have them
        /// </summary>
        private static string BuildTransitionHistoryHtml(string transitionHistoryJson)
        {
            // Missing or blank history gives an empty string, which the entry method shows as
            // "NA".
            if (string.IsNullOrWhiteSpace(transitionHistoryJson))
                return string.Empty;
            try
            {
                // Malformed JSON throws here and is handled by the catch below, which returns an
                // empty string instead of aborting the PDF.
                List<AuditLogTransitionHistoryDbo> transitionHistory =
                    JsonConvert.DeserializeObject<List<AuditLogTransitionHistoryDbo>>(transitionHistoryJson);

                if (transitionHistory == null || !transitionHistory.Any())
                    return string.Empty;

                StringBuilder sb = new StringBuilder();
                // The media prefix is read again from configuration rather than passed in, so it
                // matches the one used by the entry method only while the setting is unchanged.
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                // Newest entries come first; entries with no TransitionedAt sort below every dated
                // entry because null compares as smallest.
                transitionHistory = transitionHistory.OrderByDescending(h => h.TransitionedAt).ToList();

                foreach (AuditLogTransitionHistoryDbo history in transitionHistory)
                {
                    // Same 12-hour AM/PM format as CreatedOn and ModifiedOn, with "NA" for a
                    // missing timestamp.
                    string transitionDate = history.TransitionedAt.HasValue
                        ? history.TransitionedAt.Value.ToString("dd-MMM-yyyy hh:mm:ss tt")
                        : "NA";
                    // Entries without a user name are attributed to "System".
                    string transitionUser = WebUtility.HtmlEncode(history.UserName ?? "System");
                    string fromState = WebUtility.HtmlEncode(history.StateName ?? string.Empty);
                    string transitionName = WebUtility.HtmlEncode(history.Trigger ?? string.Empty);

                    // Each entry renders as date - user - trigger → StateName, with every dynamic
                    // part already encoded.
                    sb.Append("<p>" + transitionDate + " - " + transitionUser + " - " + transitionName + " → " + fromState + "</p>");

                    // Add attachments for this transition history
                    if (history.SectionFiles != null && history.SectionFiles.HasValues)
                    {
                        JArray sectionFiles = history.SectionFiles;

                        if (sectionFiles != null)
                        {
                            foreach (JToken fileToken in sectionFiles)
                            {
                                // Unlike the checklist parser, an object lacking both Path and Url
                                // gives null here and is skipped rather than falling back to its
                                // JSON text.
                                string filePath = fileToken.Type == JTokenType.Object
                                    ? fileToken["Path"]?.ToString() ?? fileToken["Url"]?.ToString()
                                    : fileToken.ToString();
                                if (string.IsNullOrWhiteSpace(filePath))
                                    continue;
                                // Encoded once here because the same value is written into both
                                // href and src.
                                string absoluteUrl = WebUtility.HtmlEncode(string.Format("{0}{1}", mediaServerUrl, filePath).Replace("\\", "/"));
                                string ext = Path.GetExtension(filePath)?.ToLowerInvariant();
                                // Only four image extensions get thumbnails here, so .bmp and
                                // .webp files appear as plain "Attachment" links, unlike in the
                                // checklist.
                                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif")
                                    sb.Append("<div style='display:inline-block; margin:6px;'><a href='" + absoluteUrl + "' target='_blank'><img src='" + absoluteUrl + "' style='max-width:180px; max-height:180px; object-fit:contain; border:1px solid #eee;' /></a></div>");
                                else
                                    sb.Append("<a href='" + absoluteUrl + "' target='_blank' class='bdm-audio-video-file'>Attachment</a>");
                            }
                        }
                    }

                    // Line break that separates each entry and its attachments from the next
                    // entry.
                    sb.Append("<br>");
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Only the message is logged, and only to the class log; the empty return makes
                // the TransitionHistory placeholder "NA" while the rest of the PDF is still
                // produced.
                _logger.Error("Error parsing transition history: " + ex.Message);
                return string.Empty;
            }
        }
    }
}

/*
 * Turns one IncidentDBO into a PDF report. ExportIncidentPDF reads paths and links from app
 * settings and picks the most specific template file that exists. It then builds HTML fragments
 * for the checklist, the reported-by rows, the history and the attachments. These go as
 * placeholder/content pairs to PdfDocumentGenerator.GeneratePdfByTemplate, which writes to the
 * path the caller gives. ExportIncidentPDFAsByteArray derives a fixed output path from the
 * incident uid and module name, renders into it, reads the file back and uploads it. The two
 * methods share only configuration and that file on disk, so the read only works if the render
 * wrote the file first.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Builds an incident PDF by filling HTML fragments into an organisation-specific template,
    /// then handing them to the PDF generator.
    /// </summary>
    public class ExportIncidentPDFHelper
    {
        /// <summary>
        /// Shared by every call. It gets the short error message here and the info line in
        /// ExportIncidentPDFAsByteArray.
        /// </summary>
        static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A named logger that receives the exception object itself, apart from the class logger
        /// above.
        /// </summary>
        static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");
        /// <summary>
        /// Writes the incident report to outputAbsoluteFilePath. User-supplied text is HTML-encoded
        /// before it is placed into the template. Config-supplied values such as the logo, links
        /// and support email are inserted as they are.
        /// </summary>
        public static void ExportIncidentPDF(IncidentDBO incident, string organisationBannerRelativePath, string outputAbsoluteFilePath, string ticketModuleCustomName, bool enableReportedByType = false)
        {
            // Everything from reading settings to calling the generator sits in one try block. A
            // missing setting, an absent template or a generator error therefore all end in the
            // same catch.
            try
            {
                // pdfExportService is host and the executable path joined without a separator.
                // Whichever setting needs it must carry the slash.
                string host = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
                string pdfExecutableFilePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
                // A missing setting makes AppSettings return null, and string concatenation treats
                // null as empty. If one of the two keys is absent, the result is just the other
                // part.
                string pdfExportService = host + pdfExecutableFilePath;
                // The root folder is used only by the three organisation-specific candidates
                // below. The shared fallback uses TEMPLATES_FOLDER instead.
                string templatesRootFolder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
                string incidentType = ConfigurationManager.AppSettings["INCIDENT_TYPE"];
                // The division folder name is the incident type setting followed by the division
                // id. For example, "Type" with division 4 gives "Type4".
                string templateFolder = $"{incidentType}{incident.DivisionId}";
                string templateName = string.Empty;
                // Only the file name part of the configured template path is kept, so any folder
                // in the setting is ignored. For example, "x\Incident.html" gives "Incident.html",
                // and that name is then searched for in every candidate folder.
                templateName = Path.GetFileName(ConfigurationManager.AppSettings["EXPORT_INCIDENT_PDF_TEMPLATE"]);
                // First candidate: host, root folder, organisation id, "Incidents", division
                // folder, template name. When OrganisationId has no value, its ToString is empty,
                // and Path.Combine skips a zero-length segment. A null host or root setting makes
                // Path.Combine throw, which ends in the catch.
                string pdfTemplateFile = Path.Combine(host, templatesRootFolder, incident.OrganisationId.ToString(), "Incidents", templateFolder, templateName);
                // The shared folder is combined straight under host, not under the templates root
                // folder.
                string templatesFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];

                // Template lookup goes from most to least specific: the division folder, then the
                // organisation's Incidents folder, then the organisation root, then the shared
                // templates folder. Only the first three are checked with File.Exists. The shared
                // path is used as is, so a missing shared template only shows up when the
                // generator runs.
                bool fileExists = File.Exists(pdfTemplateFile);
                // Second candidate: drops the division folder but keeps the organisation's
                // Incidents folder.
                if (!fileExists)
                {
                    pdfTemplateFile = Path.Combine(host, templatesRootFolder, incident.OrganisationId.ToString(), "Incidents", templateName);
                }

                // Each check tests whichever candidate is current. If an earlier one existed, the
                // path is unchanged, this check passes and nothing is replaced.
                if (!File.Exists(pdfTemplateFile))
                {
                    pdfTemplateFile = Path.Combine(host, templatesRootFolder, incident.OrganisationId.ToString(), templateName);
                }

                // The last fallback is taken without checking that it exists.
                if (!File.Exists(pdfTemplateFile))
                {
                    pdfTemplateFile = Path.Combine(host, templatesFolder, templateName);
                }

                string productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
                string baseSiteLink = ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"];
                string productSupportEmail = ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"];
                // The media server URL is joined directly to relative paths with no separator
                // added. Either the setting must end with a slash or the stored paths must start
                // with one.
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                // These stay empty unless CheckListData has items and a matching question is
                // found. The metadata list later turns each empty value into "NA" or into nothing.
                string checkList = string.Empty;
                string investigationChecklist = string.Empty;
                StringBuilder checkListBuilder = new StringBuilder();
                StringBuilder investigationChecklistBuilder = new StringBuilder();
                string nearMissSubject = string.Empty;
                string nearMissDescription = string.Empty;
                string correctiveActionsAndRecommendations = string.Empty;
                string unsafeAction = string.Empty;
                string unsafeCondition = string.Empty;
                string humanError = string.Empty;
                string mechanicalFailure = string.Empty;
                string comments = string.Empty;
                string location = string.Empty;
                // A null or empty checklist skips the loop, leaving every checklist-derived value
                // empty.
                if (incident.CheckListData != null && incident.CheckListData.Any())
                {
                    foreach (var data in incident.CheckListData)
                    {
                        // Items whose CheckListType is neither Checklist nor Investigation are
                        // skipped entirely.
                        if (data.CheckListType == CheckListType.Checklist)
                        {
                            // Every checklist item becomes one table row, including the known
                            // questions. Those answers therefore appear both in the checklist
                            // table and in their own placeholders.
                            checkListBuilder.Append("<tr>");
                            checkListBuilder.Append($"<td class='key'>{WebUtility.HtmlEncode(data.Question)}</td>");
                            checkListBuilder.Append($"<td class='value'>{WebUtility.HtmlEncode(data.Answer)}</td>");
                            checkListBuilder.Append("</tr>");

                            // Known questions are matched on trimmed text, ignoring case, so "
                            // location " still fills Location. A question that does not match
                            // keeps the previous value. If a question appears twice, the later
                            // answer wins. A null answer becomes an empty string, and the
                            // placeholder then shows "NA".
                            nearMissSubject = string.Equals(data.Question?.Trim(), "Near miss Subject", StringComparison.OrdinalIgnoreCase) ? (data.Answer ?? string.Empty) : nearMissSubject;
                            nearMissDescription = string.Equals(data.Question?.Trim(), "Near miss Description", StringComparison.OrdinalIgnoreCase) ? (data.Answer ?? string.Empty) : nearMissDescription;
                            correctiveActionsAndRecommendations = string.Equals(data.Question?.Trim(), "Corrective actions and recommendations", StringComparison.OrdinalIgnoreCase) ? (data.Answer ?? string.Empty) : correctiveActionsAndRecommendations;
                            unsafeAction = string.Equals(data.Question?.Trim(), "Unsafe Action", StringComparison.OrdinalIgnoreCase) ? (data.Answer ?? string.Empty) : unsafeAction;
                            unsafeCondition = string.Equals(data.Question?.Trim(), "Unsafe Condition", StringComparison.OrdinalIgnoreCase) ? (data.Answer ?? string.Empty) : unsafeCondition;
                            mechanicalFailure = string.Equals(data.Question?.Trim(), "Mechanical Failure", StringComparison.OrdinalIgnoreCase) ? (data.Answer ?? string.Empty) : mechanicalFailure;
                            humanError = string.Equals(data.Question?.Trim(), "Human Error", StringComparison.OrdinalIgnoreCase) ? (data.Answer ?? string.Empty) : humanError;
                            comments = string.Equals(data.Question?.Trim(), "Comments", StringComparison.OrdinalIgnoreCase) ? (data.Answer ?? string.Empty) : comments;
                            location = string.Equals(data.Question?.Trim(), "Location", StringComparison.OrdinalIgnoreCase) ? (data.Answer ?? string.Empty) : location;
                        }
                        else if (data.CheckListType == CheckListType.Investigation)
                        {
                            // The custom module name replaces the word "Investigation" in the
                            // question text. Replace is case-sensitive and changes every
                            // occurrence. When no custom name is given, the text stays the same.
                            string investigationLabel = !string.IsNullOrWhiteSpace(ticketModuleCustomName) ? ticketModuleCustomName : "Investigation";
                            // Question must not be null here. Unlike the checklist branch, which
                            // uses ?., this calls Replace directly, and a null would end the whole
                            // export in the catch. With custom name "Audit", "Investigation notes"
                            // becomes "Audit notes".
                            string question = data.Question.Replace("Investigation", investigationLabel);
                            // Encoding runs after the replacement, so the custom name is encoded
                            // along with the question.
                            investigationChecklistBuilder.Append($"<p>Question: {WebUtility.HtmlEncode(question)}</p>");
                            investigationChecklistBuilder.Append($"<p>Answer: {WebUtility.HtmlEncode(data.Answer)}</p>");
                            investigationChecklistBuilder.Append("<br>");
                        }
                    }
                    // The builders are turned into strings only inside the guard. With no
                    // checklist data, both strings keep their empty initial values.
                    checkList = checkListBuilder.ToString();
                    investigationChecklist = investigationChecklistBuilder.ToString();
                }

                // Stays empty unless the flag is set, and then the ReportedByTypeRow placeholder
                // renders as nothing.
                StringBuilder reportedByTypeBuilder = new StringBuilder();
                string reportedByType = string.Empty;

                // Reported-by rows are added only when the caller enables them. Company and person
                // rows appear for every type except OtherCompany.
                if (enableReportedByType)
                {
                    reportedByTypeBuilder.Append("<tr>");
                    reportedByTypeBuilder.Append("<td class='key'>User Type</td>");
                    // The enum member name is written as the user type, using the default ToString
                    // of ReportedByType.
                    reportedByTypeBuilder.Append($"<td class='value'>{incident.ReportedByType}</td>");
                    reportedByTypeBuilder.Append("</tr>");

                    // With OtherCompany, only the User Type row is written. Every other type gets
                    // three rows: user type, company name and person name.
                    bool isOtherCompany = incident.ReportedByType == ReportedByType.OtherCompany;
                    if (!isOtherCompany)
                    {
                        reportedByTypeBuilder.Append("<tr>");
                        reportedByTypeBuilder.Append("<td class='key'>Company Name</td>");
                        // Company and contact names come from the incident itself. They are
                        // encoded like other user text.
                        reportedByTypeBuilder.Append($"<td class='value'>{WebUtility.HtmlEncode(incident.CompanyName)}</td>");
                        reportedByTypeBuilder.Append("</tr>");

                        reportedByTypeBuilder.Append("<tr>");
                        reportedByTypeBuilder.Append("<td class='key'>Person Name</td>");
                        reportedByTypeBuilder.Append($"<td class='value'>{WebUtility.HtmlEncode(incident.ContactName)}</td>");
                        reportedByTypeBuilder.Append("</tr>");
                    }

                    reportedByType = reportedByTypeBuilder.ToString();
                }

                // Stays empty when there is no history, and the IncidentHistory placeholder then
                // shows "NA".
                string incidentHistoryContent = string.Empty;

                StringBuilder incidentHistoryContentBuilder = new StringBuilder();

                // A null or empty history skips both the reordering and the loop.
                if (incident.IncidentHistory != null && incident.IncidentHistory.Any())
                {
                    // Sorts newest first and writes the sorted list back onto the incident, so the
                    // caller's object comes back reordered.
                    incident.IncidentHistory = incident.IncidentHistory
                        .OrderByDescending(history => history.Created).ToList();

                    foreach (var history in incident.IncidentHistory)
                    {
                        // Every history entry is expected to have Created set, because .Value
                        // throws on a null date.
                        DateTime historyCreatedOn = history.Created.Value;

                        // An entry with neither kind of comment is shown as a status change. The
                        // status text uses the status name, or the enum name when the status name
                        // is blank.
                        if (string.IsNullOrWhiteSpace(history.Comments) && string.IsNullOrWhiteSpace(history.IncidentUpdateComments))
                        {
                            // A blank status name falls back to the nullable enum's name. If
                            // IncidentStatus is also null, the conditional access yields null.
                            string statusText = string.IsNullOrWhiteSpace(history.IncidentStatusName)
                                ? history.IncidentStatus?.ToString()
                                : history.IncidentStatusName;

                            // The format gives a two-digit day, abbreviated month, four-digit year
                            // and a 12-hour clock with an AM/PM designator. Month names and the
                            // designator follow the current culture.
                            incidentHistoryContentBuilder.Append("<p>" + historyCreatedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") + " - " + WebUtility.HtmlEncode(history.ModifiedBy) + " updated the status to " + WebUtility.HtmlEncode(statusText) + "</p>");
                        }
                        else
                        {
                            // An entry with both comment kinds produces two paragraphs with the
                            // same timestamp and author.
                            if (!string.IsNullOrWhiteSpace(history.Comments))
                            {
                                // The general comment is written before the update comment for the
                                // same entry.
                                incidentHistoryContentBuilder.Append("<p>" + historyCreatedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") + " - " + WebUtility.HtmlEncode(history.ModifiedBy) + ": " + WebUtility.HtmlEncode(history.Comments) + "</p>");
                            }

                            if (!string.IsNullOrWhiteSpace(history.IncidentUpdateComments))
                            {
                                // Uses the same timestamp and author as the paragraph above, so
                                // the two lines differ only in their text.
                                incidentHistoryContentBuilder.Append("<p>" + historyCreatedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") + " - " + WebUtility.HtmlEncode(history.ModifiedBy) + ": " + WebUtility.HtmlEncode(history.IncidentUpdateComments) + "</p>");
                            }
                        }

                        // Attachments are handled after the text lines of the same entry,
                        // whichever kind of text was written.
                        if (history.Attachments != null && history.Attachments.Any())
                        {
                            // These initial lists are replaced by the query results below before
                            // they are read.
                            var videos = new List<string> { };
                            var audios = new List<string> { };
                            var images = new List<string> { };
                            var files = new List<string> { };

                            // Attachment types are matched by comparing the stored type name with
                            // the enum member name, so the match is exact and case-sensitive.
                            // Backslashes become slashes, so a path "a\b.png" becomes "a/b.png"
                            // after the media server prefix. The URL is HTML-encoded because it
                            // goes inside a quoted attribute.
                            videos = history.Attachments.Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Video.ToString())
                                .Select(a => WebUtility.HtmlEncode($"{mediaServerUrl}{a.Path}".Replace("\\", "/"))).ToList();

                            audios = history.Attachments.Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Audio.ToString())
                                .Select(a => WebUtility.HtmlEncode($"{mediaServerUrl}{a.Path}".Replace("\\", "/"))).ToList();

                            images = history.Attachments.Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Image.ToString())
                                .Select(a => WebUtility.HtmlEncode($"{mediaServerUrl}{a.Path}".Replace("\\", "/"))).ToList();

                            files = history.Attachments.Where(a => a.AttachmentTypeName == AttachmentTypeDBO.File.ToString())
                                .Select(a => WebUtility.HtmlEncode($"{mediaServerUrl}{a.Path}".Replace("\\", "/"))).ToList();

                            // This wrapper and the image wrapper below are written even when a
                            // list is empty. Every entry with attachments therefore adds two divs.
                            incidentHistoryContentBuilder.Append("<div>");
                            // Inside the first div, audio links come first, then video, then file
                            // links. Each kind is numbered from 1 within this entry, so numbering
                            // restarts for every history entry. For example, two audios and one
                            // video give "Audio 1", "Audio 2", "Video 1".
                            if (audios != null && audios.Any())
                            {
                                int audioFileCount = 1;
                                foreach (var audioUrl in audios)
                                {
                                    // The post-increment puts the current count into the label and
                                    // then raises it for the next link.
                                    incidentHistoryContentBuilder.Append($"<a href='{audioUrl}' class='incident-audio-video-file' target='_blank'>Audio {audioFileCount++}</a>");
                                }
                            }
                            if (videos != null && videos.Any())
                            {
                                int videoFileCount = 1;
                                foreach (var videoUrl in videos)
                                {
                                    incidentHistoryContentBuilder.Append($"<a href='{videoUrl}' class='incident-audio-video-file' target='_blank'>Video {videoFileCount++}</a>");
                                }
                            }

                            if (files != null && files.Any())
                            {
                                int fileCount = 1;
                                foreach (var fileUrl in files)
                                {
                                    incidentHistoryContentBuilder.Append($"<a href='{fileUrl}' class='incident-audio-video-file' target='_blank'>File {fileCount++}</a>");
                                }
                            }

                            // Closes the link wrapper, which may be empty when the entry has only
                            // images or unmatched types.
                            incidentHistoryContentBuilder.Append("</div>");

                            // Images get their own div after the links, so thumbnails sit below
                            // the audio, video and file links of the same entry.
                            incidentHistoryContentBuilder.Append("<div>");
                            if (images != null && images.Any())
                            {
                                int imageCount = 1;
                                // The outer wrapper is opened only when there are images, unlike
                                // the two always-written divs around it.
                                incidentHistoryContentBuilder.Append("<div style='width:100%; border:none; padding:0;'>");
                                foreach (var imageUrl in images)
                                {
                                    // The same encoded URL is the link target and the image
                                    // source. Thumbnails are capped at 180 pixels in history,
                                    // smaller than the 200-pixel cap for incident-level images.
                                    incidentHistoryContentBuilder.Append($"<div style='display:inline-block; margin:6px; vertical-align:top;'><a href='{imageUrl}' target='_blank' style='text-decoration:none; display:block;'><img src='{imageUrl}' alt='Image {imageCount++}' style='max-width:180px; max-height:180px; width:auto; height:auto; object-fit:contain; border:1px solid #eee; display:block;' /></a></div>");
                                }
                                // The clearing div ends the inline-block row, and then the wrapper
                                // is closed.
                                incidentHistoryContentBuilder.Append("<div style='clear:both;'></div></div>");
                            }
                            incidentHistoryContentBuilder.Append("</div>");
                        }
                        // A break follows every history entry, with or without attachments.
                        incidentHistoryContentBuilder.Append("<br>");
                    }

                    // Assigned only inside the guard, so an incident without history keeps the
                    // empty string.
                    incidentHistoryContent = incidentHistoryContentBuilder.ToString();
                }

                // The lists start empty, so the checks below see empty lists when the incident has
                // no attachments.
                var incidentAudios = new List<string>();
                var incidentVideos = new List<string>();
                var incidentImages = new List<string>();
                var incidentFiles = new List<string>();

                if (incident.IncidentAttachments != null && incident.IncidentAttachments.Any())
                {
                    // Incident-level attachments are matched on literal type strings,
                    // case-sensitive. Any other Type value is left out of every section.
                    incidentAudios = incident.IncidentAttachments.Where(a => a.Type == "Audio").Select(a => WebUtility.HtmlEncode($"{mediaServerUrl}{a.MediaUrl}".Replace("\\", "/"))).ToList();
                    // These use MediaUrl with literal type strings, while history attachments use
                    // Path compared with enum names. The two sources are matched differently.
                    incidentVideos = incident.IncidentAttachments.Where(a => a.Type == "Video").Select(a => WebUtility.HtmlEncode($"{mediaServerUrl}{a.MediaUrl}".Replace("\\", "/"))).ToList();
                    incidentImages = incident.IncidentAttachments.Where(a => a.Type == "Image").Select(a => WebUtility.HtmlEncode($"{mediaServerUrl}{a.MediaUrl}".Replace("\\", "/"))).ToList();
                    incidentFiles = incident.IncidentAttachments.Where(a => a.Type == "File").Select(a => WebUtility.HtmlEncode($"{mediaServerUrl}{a.MediaUrl}".Replace("\\", "/"))).ToList();
                }

                // Each incident-level kind has its own builder and content string. An empty result
                // becomes "NA" in the metadata, unlike history, where audio, video and file links
                // share one div.
                var incidentAudiosBuilder = new StringBuilder();
                string incidentAudiosContent = string.Empty;
                if (incidentAudios != null && incidentAudios.Any())
                {
                    int audioCount = 1;
                    foreach (var audioUrl in incidentAudios)
                    {
                        // Numbering runs across all incident-level audio, starting at 1.
                        incidentAudiosBuilder.Append($"<a href='{audioUrl}' class='incident-audio-video-file' target='_blank'>Audio {audioCount++}</a>");
                    }
                    // Set only when there was at least one audio link.
                    incidentAudiosContent = incidentAudiosBuilder.ToString();
                }

                var incidentVideosBuilder = new StringBuilder();
                string incidentVideosContent = string.Empty;
                if (incidentVideos != null && incidentVideos.Any())
                {
                    int videoCount = 1;
                    foreach (var videoUrl in incidentVideos)
                    {
                        // Same pattern as audio, with its own counter starting at 1.
                        incidentVideosBuilder.Append($"<a href='{videoUrl}' class='incident-audio-video-file' target='_blank'>Video {videoCount++}</a>");
                    }
                    incidentVideosContent = incidentVideosBuilder.ToString();
                }

                var incidentFilesBuilder = new StringBuilder();
                string incidentFilesContent = string.Empty;
                if (incidentFiles != null && incidentFiles.Any())
                {
                    int fileCount = 1;
                    foreach (var fileUrl in incidentFiles)
                    {
                        // Same pattern again for files.
                        incidentFilesBuilder.Append($"<a href='{fileUrl}' class='incident-audio-video-file' target='_blank'>File {fileCount++}</a>");
                    }
                    incidentFilesContent = incidentFilesBuilder.ToString();
                }

                var incidentImagesBuilder = new StringBuilder();
                string incidentImagesContent = string.Empty;
                if (incidentImages != null && incidentImages.Any())
                {
                    int imageCount = 1;
                    // The image wrapper is opened only when there are images, so IncidentImages
                    // shows "NA" rather than an empty div.
                    incidentImagesBuilder.Append("<div style='width:100%; padding:0; border:none;'>");
                    foreach (var imageUrl in incidentImages)
                    {
                        // Each thumbnail links to its full image and is capped at 200 pixels on
                        // each side.
                        incidentImagesBuilder.Append($"<div style='display:inline-block; margin:6px; vertical-align:top;'><a href='{imageUrl}' target='_blank' style='text-decoration:none; display:block;'><img src='{imageUrl}' alt='Image {imageCount++}' style='max-width:200px; max-height:200px; width:auto; height:auto; object-fit:contain; border:1px solid #eee; display:block;' /></a></div>");
                    }
                    incidentImagesBuilder.Append("<div style='clear:both;'></div></div>");
                    // Includes the opening wrapper, every thumbnail and the closing clear div.
                    incidentImagesContent = incidentImagesBuilder.ToString();
                }

                // With a banner path, the banner image is shown and linked. Without one, the
                // organisation name is shown as a heading.
                string OrganisationBannerContent = string.Empty;
                // A whitespace-only banner path counts as no banner.
                if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
                {
                    // The banner path is prefixed with the media server URL and encoded because it
                    // goes inside quoted src and href attributes.
                    string organisationBannerUrl = WebUtility.HtmlEncode($"{mediaServerUrl}{organisationBannerRelativePath}");
                    OrganisationBannerContent = "<div style='display:block; clear:both; overflow:auto;'><a href='" + organisationBannerUrl + "' target='_blank'><img src='" + organisationBannerUrl + "' alt='Organisation Banner' style='float:left; width:200px; height:auto;'></a></div>";
                }
                else
                {
                    // The organisation name is encoded here as user text, matching the
                    // Organisation placeholder.
                    OrganisationBannerContent = "<h2 style='clear:both;'>" + $"{WebUtility.HtmlEncode(incident.OrganisationName)}</h2>";
                }

                // Placeholder names must match the template's markers exactly. The ...Row
                // placeholders, Checklist, AreaName and ReportedByTypeRow collapse to empty so
                // that the table row disappears. Most other fields show "NA" when they have no
                // value.
                var metaData = new List<ContentMetaData>()
                {
                    new ContentMetaData{ Placeholder = "OrganisationBanner", Content = OrganisationBannerContent},
                    new ContentMetaData{ Placeholder = "IncidentReporterProductLogo", Content = productLogo },
                    new ContentMetaData{ Placeholder = "IncidentUID", Content = WebUtility.HtmlEncode(incident.IncidentUid) },
                    new ContentMetaData{ Placeholder = "TicketModuleCustomName", Content = WebUtility.HtmlEncode(ticketModuleCustomName) },
                    new ContentMetaData{ Placeholder = "Site", Content = string.IsNullOrWhiteSpace(incident.LocationName) ? "NA" : WebUtility.HtmlEncode(incident.LocationName) },
                    new ContentMetaData{ Placeholder = "SeverityRow", Content = incident.Severity == null ? string.Empty : string.Format("<tr><td class='key'>Severity</td><td class='value'>{0}</td></tr>", incident.Severity.ToString()) },
                    new ContentMetaData{ Placeholder = "Checklist", Content = string.IsNullOrWhiteSpace(checkList) ? string.Empty : checkList },
                    new ContentMetaData{ Placeholder = "InvestigationChecklist", Content = string.IsNullOrWhiteSpace(investigationChecklist) ? "NA" : investigationChecklist },
                    new ContentMetaData{ Placeholder = "DueDateRow", Content = incident.DueDate == null ? string.Empty : string.Format("<tr><td class='key'>DueDate</td><td class='value'>{0}</td></tr>", incident.DueDate.Value.ToString("dd-MMM-yyyy")) },
                    new ContentMetaData{ Placeholder = "Status", Content =  string.IsNullOrWhiteSpace(incident.IncidentStatusName?.ToString()) ? "NA" : WebUtility.HtmlEncode(incident.IncidentStatusName.ToString()) },
                    new ContentMetaData{ Placeholder = "IncidentType", Content = string.IsNullOrWhiteSpace(incident.DivisionName) ? "NA" : WebUtility.HtmlEncode(incident.DivisionName) },
                    new ContentMetaData{ Placeholder = "Organisation", Content = string.IsNullOrWhiteSpace(incident.OrganisationName) ? "NA" : WebUtility.HtmlEncode(incident.OrganisationName) },
                    new ContentMetaData{ Placeholder = "ReportedBy", Content =  incident.AnonymouslyReported == true ? "Anonymous" :(string.IsNullOrWhiteSpace(incident.ReportedBy) ? "NA" : WebUtility.HtmlEncode(incident.ReportedBy)) },
                    new ContentMetaData{ Placeholder = "MobileNumber", Content =  incident.AnonymouslyReported == true ? "Anonymous" : (string.IsNullOrWhiteSpace(incident.CountryCode) || string.IsNullOrWhiteSpace(incident.MobileNumber) ? "NA" : WebUtility.HtmlEncode(string.Format("{0} {1}", incident.CountryCode, incident.MobileNumber))) },
                    new ContentMetaData{ Placeholder = "OthersInvolved", Content =  string.IsNullOrWhiteSpace(incident.OthersInvolved) ? "NA" : WebUtility.HtmlEncode(incident.OthersInvolved) },
                    new ContentMetaData{ Placeholder = "Created", Content = incident.CreatedOn == null ? "NA" : incident.CreatedOn.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") },
                    new ContentMetaData{ Placeholder = "Modified", Content = incident.ModifiedOn == null ? "NA" : incident.ModifiedOn.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") },
                    new ContentMetaData{ Placeholder = "AssignedTo", Content = string.IsNullOrWhiteSpace(incident.AssignedToName) ? "NA" : WebUtility.HtmlEncode(incident.AssignedToName) },
                    new ContentMetaData{ Placeholder = "ResolvedOn", Content = incident.ResolvedOn == null ? "NA" : incident.ResolvedOn.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") },
                    new ContentMetaData{ Placeholder = "IncidentHistory", Content =  string.IsNullOrWhiteSpace(incidentHistoryContent) ? "NA" : incidentHistoryContent },
                    new ContentMetaData{ Placeholder = "IncidentAudios", Content = string.IsNullOrWhiteSpace(incidentAudiosContent) ? "NA" : incidentAudiosContent },
                    new ContentMetaData{ Placeholder = "IncidentVideos", Content = string.IsNullOrWhiteSpace(incidentVideosContent) ? "NA" : incidentVideosContent },
                    new ContentMetaData{ Placeholder = "IncidentImages", Content = string.IsNullOrWhiteSpace(incidentImagesContent) ? "NA" : incidentImagesContent },
                    new ContentMetaData{ Placeholder = "IncidentFiles", Content = string.IsNullOrWhiteSpace(incidentFilesContent) ? "NA" : incidentFilesContent },
                    new ContentMetaData{ Placeholder = "IncidentReportPortalUrl", Content = string.IsNullOrWhiteSpace(baseSiteLink) ? "NA" : baseSiteLink },
                    new ContentMetaData{ Placeholder = "OrganisationId", Content =  incident.OrganisationId == null ? "NA" : incident.OrganisationId.ToString() },
                    new ContentMetaData{ Placeholder = "IncidentId", Content = incident.Id >= 0 ? incident.Id.ToString() : "NA" },
                    new ContentMetaData{ Placeholder = "ProductSupportEmail", Content = string.IsNullOrWhiteSpace(productSupportEmail) ? "NA" : productSupportEmail },
                    new ContentMetaData{ Placeholder = "DepartmentName", Content = string.IsNullOrWhiteSpace(incident.DepartmentName) ? "NA" : WebUtility.HtmlEncode(incident.DepartmentName) },
                    new ContentMetaData{ Placeholder = "ReportedByTypeRow", Content = string.IsNullOrEmpty(reportedByType) ? string.Empty : reportedByType },
                    new ContentMetaData{ Placeholder = "NearMissSubject", Content = string.IsNullOrWhiteSpace(nearMissSubject) ? "NA" : WebUtility.HtmlEncode(nearMissSubject) },
                    new ContentMetaData{ Placeholder = "NearMissDescription", Content = string.IsNullOrWhiteSpace(nearMissDescription) ? "NA" : WebUtility.HtmlEncode(nearMissDescription) },
                    new ContentMetaData{ Placeholder = "CorrectiveActionsAndRecommendations", Content = string.IsNullOrWhiteSpace(correctiveActionsAndRecommendations) ? "NA" : WebUtility.HtmlEncode(correctiveActionsAndRecommendations) },
                    new ContentMetaData{ Placeholder = "UnsafeAction", Content = string.IsNullOrWhiteSpace(unsafeAction) ? "NA" : WebUtility.HtmlEncode(unsafeAction) },
                    new ContentMetaData{ Placeholder = "UnsafeCondition", Content = string.IsNullOrWhiteSpace(unsafeCondition) ? "NA" : WebUtility.HtmlEncode(unsafeCondition) },
                    new ContentMetaData{ Placeholder = "HumanError", Content = string.IsNullOrWhiteSpace(humanError) ? "NA" : WebUtility.HtmlEncode(humanError) },
                    new ContentMetaData{ Placeholder = "MechanicalFailure", Content = string.IsNullOrWhiteSpace(mechanicalFailure) ? "NA" : WebUtility.HtmlEncode(mechanicalFailure) },
                    new ContentMetaData{ Placeholder = "Comments", Content = string.IsNullOrWhiteSpace(comments) ? "NA" : WebUtility.HtmlEncode(comments) },
                    new ContentMetaData{ Placeholder = "CreatedDate", Content =  incident.CreatedOn == null ? "NA" : incident.CreatedOn.Value.ToString("dd-MMM-yyyy") },
                    new ContentMetaData{ Placeholder = "CreatedTime", Content =  incident.CreatedOn == null ? "NA" : incident.CreatedOn.Value.ToString("hh:mm:ss tt") },
                    new ContentMetaData{ Placeholder = "RevisionNo", Content = "1" },
                    new ContentMetaData{ Placeholder = "Location", Content = string.IsNullOrWhiteSpace(location) ? "NA" : WebUtility.HtmlEncode(location) },
                    new ContentMetaData{ Placeholder = "AreaName", Content =  !string.IsNullOrWhiteSpace(incident.AreaName) ? string.Format("<tr><td class='key'>Area</td><td class='value'>{0}</td></tr>", WebUtility.HtmlEncode(incident.AreaName)) : string.Empty },
                };

                // The generator writes the finished PDF to outputAbsoluteFilePath.
                // ExportIncidentPDFAsByteArray relies on that path.
                PdfDocumentGenerator.GeneratePdfByTemplate(pdfExportService, pdfTemplateFile, metaData, outputAbsoluteFilePath);
            }
            catch (System.Exception ex)
            {
                // Errors are logged and not rethrown, so the method returns normally even when no
                // PDF was written.
                _logger.Error(ex.Message);
                // The exception object goes to the named logger, while the line above records only
                // its message through the class logger.
                _exceptionLogger.Error(ex);
            }

        }

        /// <summary>
        /// Renders the PDF to a fixed export path under the API base folder. It reads the PDF back,
        /// uploads it under the same relative key, and returns the bytes.
        /// </summary>
        public static byte[] ExportIncidentPDFAsByteArray(IncidentDBO incident, string organisationBannerRelativePath, string ticketModuleCustomName, bool enableReportedByType = false)
        {
            // Read again here, separately from ExportIncidentPDF. The local file path and the
            // render both depend on the same API_BASE_FOLDER setting.
            string host = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            // Slashes in the uid would create sub-folders, so "A/B/7" becomes "A_B_7".
            string incidentCode = incident.IncidentUid.Replace('/', '_');
            // ticketModuleCustomName must not be null here because it is trimmed. Spaces become
            // underscores, so "Near Miss" gives "TELMEVO_Near_Miss_".
            string fileName = $"TELMEVO_{ticketModuleCustomName.Trim().Replace(" ", "_")}{string.Empty}_";

            // The same relative key is used for the local path and the storage key, so both
            // locations share one layout.
            var attachmentKey = Path.Combine("attachments\\incidents\\exports",
                                 $"{fileName}{incidentCode}{".pdf"}");
            // The local file sits under the API base folder at the relative key. For module "Near
            // Miss" and uid "A/B/7", the file name ends in "Near_Miss_A_B_7.pdf" inside
            // attachments\incidents\exports.
            var outPutAbsoluteFilePath = Path.Combine(host, attachmentKey);
            // Deleting first means a leftover file from an earlier export cannot be read back if
            // this render fails. The read below then throws instead of returning old bytes.
            if (File.Exists(outPutAbsoluteFilePath))
            {
                File.Delete(outPutAbsoluteFilePath);
            }
            // ExportIncidentPDF logs and swallows its own errors, so a failed render shows up only
            // when the file is read below.
            ExportIncidentPDFHelper.ExportIncidentPDF(incident, organisationBannerRelativePath, outPutAbsoluteFilePath, ticketModuleCustomName, enableReportedByType);

            // If rendering failed and no file exists, this read throws, and the upload is never
            // attempted. The bytes are read before the upload, so an upload failure throws after
            // the file is already on disk.
            byte[] bytes = System.IO.File.ReadAllBytes(outPutAbsoluteFilePath);
            // Gets the local path and the relative key. The local file is not removed afterwards,
            // so it stays until the next export with the same module name and uid deletes it.
            AttachmentsHelper.UploadFileToS3(outPutAbsoluteFilePath, attachmentKey);

            // Logged only after the upload call returns without throwing.
            _logger.Info("Converted to byte file");
            // Returns the bytes read before the upload, not anything read back from storage.
            return bytes;
        }
    }
}

/*
 * Builds a risk-assessment PDF by filling an HTML template with generated markup and passing the
 * result to an external converter. The public export method first finds a template file by
 * searching a chain of organisation-specific folders. It then renders activities, sub-activities
 * and sections into HTML, with FormatSectionContent laying out each section's checks and files,
 * and ResolveRiskAssessmentCheckValue and IsCheckValueTrue turning raw check values into display
 * text. Attachments, approval history and the signature table come from their own helpers, and
 * every fragment is collected as a placeholder/content pair for the PDF library. Settings such as
 * the media server URL and date format are read from app settings during each call, and timings
 * and sizes are logged at each stage.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Static helper with no per-call state; the only shared members are the two static readonly
    /// fields and the two label constants.
    /// </summary>
    public class ExportRiskAssessmentPDFHelper
    {
        /// <summary>
        /// Read once when the type is initialised and used as the text for absent values throughout
        /// the document. ConfigurationManager.AppSettings returns null for a missing key, and in
        /// that case every `?? DefaultNaValue` fallback below also yields null.
        /// </summary>
        private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"];
        /// <summary>
        /// NLog logger for this class; every message carries the [RiskAssessmentPDF] tag and, where
        /// available, the assessment UID, so one export can be followed through the log.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Requires exportData and exportData.RiskAssessment to be non-null: only the first log
        /// call tolerates nulls, and the template path below dereferences both directly. The PDF is
        /// written to exportData.OutputFilePath and nothing is returned; converter failures are
        /// logged and rethrown to the caller.
        /// </summary>
        public static void ExportRiskAssessmentPDF(RiskAssessmentExportDataDTO exportData, bool hideRiskAssessmentName, bool hideSubActivityName, Dictionary<int, string> riskScoreColorConfig, List<SignatureConfigSchema> signatureData)
        {
            // Times everything from reading configuration through assembling the content list; it
            // is stopped before conversion so the two phases are reported separately.
            var json2htmlStopwatch = Stopwatch.StartNew();
            _logger.Info(
                "[RiskAssessmentPDF] Export started for UID: {Uid}. HideRiskAssessmentName={HideRA}, HideSubActivityName={HideSub}, SignatureDataCount={SigCount}, RiskScoreColorConfigCount={ColorCount}",
                exportData?.RiskAssessment?.Uid,
                hideRiskAssessmentName,
                hideSubActivityName,
                signatureData?.Count ?? 0,
                riskScoreColorConfig?.Count ?? 0);

            //Get values from config.
            var basePath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            // Combined with API_BASE_FOLDER to locate the converter executable; if this setting
            // holds a rooted path, Path.Combine returns it unchanged and the base folder is
            // ignored.
            var converterExecutablePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];

            //Build the template path.
            var htmlToPdfConverter = Path.Combine(basePath, converterExecutablePath);
            var rootFolder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
            // Path.GetFileName keeps only the file name from the configured setting, so any folder
            // in it is dropped and the search below decides which folder supplies the file.
            var template = Path.GetFileName(ConfigurationManager.AppSettings["EXPORT_RISKASSESSMENT_PDF_TEMPLATE"]);
            var hiraFolderConfig = ConfigurationManager.AppSettings["HIRA_TYPE"];
            // The type-specific folder name is the HIRA_TYPE prefix followed by the numeric type
            // id, e.g. prefix "P" and type id 3 give "P3".
            var riskAssessmentType = hiraFolderConfig + exportData.RiskAssessment.RiskAssessmentTypeId.ToString();
            // Level 1 of the search is <base>/<templates root>/<organisation id>/HIRA/<type
            // folder>/<template>, e.g. organisation 12 and type folder P3 give
            // .../12/HIRA/P3/<template>.
            var fullFilePath = Path.Combine(basePath, rootFolder, exportData.RiskAssessment.OrganisationId.ToString(), "HIRA", riskAssessmentType, template);
            var templatesFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];

            _logger.Debug(
                "[RiskAssessmentPDF] Template resolution started for UID: {Uid}. TemplateFileName={TemplateFileName}, HiraFolder={HiraFolder}",
                exportData.RiskAssessment.Uid,
                template,
                riskAssessmentType);

            //If file not exists in organisation folder then take from root template folder.
            if (!File.Exists(fullFilePath))
            {
                _logger.Debug(
                    "[RiskAssessmentPDF] Template not found at level-1 path: {Path}. Trying level-2 for UID: {Uid}",
                    fullFilePath,
                    exportData.RiskAssessment.Uid);
                // Level 2 drops the type folder, so one template can serve every risk-assessment
                // type of the organisation.
                fullFilePath = Path.Combine(basePath, rootFolder, exportData.RiskAssessment.OrganisationId.ToString(), "HIRA", template);
            }

            //If still not exists then take from root templates folder.
            if (!File.Exists(fullFilePath))
            {
                _logger.Debug(
                    "[RiskAssessmentPDF] Template not found at level-2 path: {Path}. Trying level-3 for UID: {Uid}",
                    fullFilePath,
                    exportData.RiskAssessment.Uid);
                // Level 3 drops the HIRA folder and uses the organisation's own root folder.
                fullFilePath = Path.Combine(basePath, rootFolder, exportData.RiskAssessment.OrganisationId.ToString(), template);
            }

            //If still not exists then fallback to global templates folder.
            if (!File.Exists(fullFilePath))
            {
                _logger.Debug(
                    "[RiskAssessmentPDF] Template not found at level-3 path: {Path}. Falling back to global templates folder for UID: {Uid}",
                    fullFilePath,
                    exportData.RiskAssessment.Uid);
                // Level 4 is the shared templates folder; its existence is not checked here, and
                // the next log line records whether the final path exists.
                fullFilePath = Path.Combine(basePath, templatesFolder, template);
            }

            _logger.Info(
                "[RiskAssessmentPDF] Template resolved for UID: {Uid}. FinalTemplatePath={Path}, Exists={Exists}",
                exportData.RiskAssessment.Uid,
                fullFilePath,
                File.Exists(fullFilePath));

            //Core logic to build html from json template

            // Media Server url.
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            // Passed to the template as is, and as an empty string when the setting is missing.
            var productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
            // Holds either a linked banner image or the HTML-encoded organisation name in an h2.
            // The banner URL is the media server URL with the stored path appended directly, with
            // no separator added between them.
            var organisationBanner = string.Empty;
            //Organisation Banner
            if (!string.IsNullOrWhiteSpace(exportData.OrganisationBannerPath))
            {
                //Store the path for display in HTML.
                string imgPath = $"{mediaServerUrl}{exportData.OrganisationBannerPath}";

                //Pass the path to the organisationBanner variable.
                organisationBanner = $"<a href='{imgPath}' target='_blank'><img src='{imgPath}' alt='Organisation Banner'></a>";
            }
            else
            {
                //If the path is empty then add organisation name as string to organisationBanner.
                organisationBanner = $"<h2>{HttpUtility.HtmlEncode(exportData.RiskAssessment.OrganisationName ?? DefaultNaValue)}</h2>";
            }
            _logger.Debug("[RiskAssessmentPDF] Organisation banner built for UID: {Uid}. BannerChars={Chars}",
                exportData.RiskAssessment.Uid,
                organisationBanner.Length);

            //Activities.
            var activitiesHtml = new StringBuilder();
            //Analytics: count activities/subactivities/sections/checks
            int totalActivities = exportData.RiskAssessment.RiskAssessmentActivityConfig?.Activities?.Count ?? 0;
            // These totals feed only the log line below. Each lambda treats a null collection as
            // zero, so a missing activity config gives 0 for all four totals.
            int totalSubActivities = exportData.RiskAssessment.RiskAssessmentActivityConfig?.Activities?.Sum(a => a.SubActivities?.Count ?? 0) ?? 0;
            // Sections are counted by deserializing the sub-activity's Configuration["Sections"]
            // JSON into RiskAssessmentSection objects; a null Configuration or an absent key
            // counts as 0. The same JSON is deserialized again for the check total and once more
            // during rendering.
            int totalSections = exportData.RiskAssessment.RiskAssessmentActivityConfig?.Activities?.Sum(a => a.SubActivities?.Sum(sa => {
                var sections = sa.Configuration?["Sections"]?.ToObject<List<RiskAssessmentSection>>();
                return sections?.Count ?? 0;
            }) ?? 0) ?? 0;
            // Checks are summed across all sections of all sub-activities, e.g. two sections with
            // 3 and 2 checks count 5.
            int totalChecks = exportData.RiskAssessment.RiskAssessmentActivityConfig?.Activities?.Sum(a => a.SubActivities?.Sum(sa => {
                var sections = sa.Configuration?["Sections"]?.ToObject<List<RiskAssessmentSection>>();
                return sections?.Sum(s => s.Checks?.Count ?? 0) ?? 0;
            }) ?? 0) ?? 0;
            _logger.Info(
                "[RiskAssessmentPDF] Dynamic sections build started for UID: {Uid}. TotalActivities={Acts}, TotalSubActivities={Subs}, TotalSections={Secs}, TotalChecks={Checks}",
                exportData.RiskAssessment.Uid,
                totalActivities,
                totalSubActivities,
                totalSections,
                totalChecks);
            //Iterate each activity object to construct dynamic table(s).
            if (exportData.RiskAssessment.RiskAssessmentActivityConfig?.Activities != null)
            {
                // There are two layouts. When hideRiskAssessmentName is true, names render in
                // styled divs without their types and each section becomes a label/value table.
                // Otherwise, names carry their type in h3/h4 headings and each section becomes a
                // grid of up to four cells per row.
                foreach (var activity in exportData.RiskAssessment.RiskAssessmentActivityConfig.Activities)
                {
                    _logger.Debug(
                        "[RiskAssessmentPDF] Processing activity for UID: {Uid}. ActivityName={ActivityName}, SubActivityCount={SubCount}",
                        exportData.RiskAssessment.Uid,
                        activity.Name,
                        activity.SubActivities?.Count ?? 0);
                    if (hideRiskAssessmentName)
                    {
                        // Activity name as bold paragraph
                        activitiesHtml.AppendFormat("<div style='font-weight:700; font-size:22px; margin-top:20px; text-align:center;'>Activity: {0}</div>", HttpUtility.HtmlEncode(activity.Name));
                        // An activity with no sub-activities still gets its heading but no
                        // content.
                        if (activity.SubActivities != null && activity.SubActivities.Any())
                        {
                            foreach (var subActivity in activity.SubActivities)
                            {
                                // With hideSubActivityName set, no sub-activity heading is written
                                // here; a main section then carries the "Sub-Activity:" prefix
                                // instead.
                                if (!hideSubActivityName)
                                {
                                    // Sub-activity name as bold paragraph
                                    activitiesHtml.AppendFormat("<div style='font-weight:700; font-size:20px; margin-top:15px; margin-left:0px;'>Sub-Activity: {0}</div>", HttpUtility.HtmlEncode(subActivity.Name));
                                }
                                // Sections are deserialized per sub-activity and rendered in their
                                // stored order.
                                var sections = subActivity.Configuration?["Sections"]?.ToObject<List<RiskAssessmentSection>>();
                                _logger.Debug(
                                    "[RiskAssessmentPDF] Processing sub-activity for UID: {Uid}. SubActivityName={SubName}, SectionCount={SecCount}",
                                    exportData.RiskAssessment.Uid,
                                    subActivity.Name,
                                    sections?.Count ?? 0);
                                if (sections != null && sections.Any())
                                {
                                    foreach (var section in sections)
                                    {
                                        string sectionName = section.SectionName ?? string.Empty;
                                        // A blank section name gets no title div, but its content
                                        // is still rendered below.
                                        if (!string.IsNullOrWhiteSpace(sectionName))
                                        {
                                            string sectionTitle;
                                            // When sub-activity names are hidden, the main
                                            // section's title stands in for the missing heading,
                                            // e.g. section "Excavation" becomes "Sub-Activity:
                                            // Excavation".
                                            if (hideSubActivityName && section.IsMainSection)
                                            {
                                                sectionTitle = $"Sub-Activity: {sectionName}";
                                            }
                                            else
                                            {
                                                sectionTitle = sectionName;
                                            }
                                            string style = section.IsMainSection
                                                ? "font-weight:700; font-size:18px; margin-top:10px; margin-left:0px; color:#1F4E79;"
                                                : "font-weight:700; font-size:18px; margin-top:10px; margin-left:0px; color:#1F4E79";
                                            // The title is HTML-encoded, while the style is fixed
                                            // text placed inside the attribute.
                                            activitiesHtml.AppendFormat("<div style='{0}'>{1}</div>", style, HttpUtility.HtmlEncode(sectionTitle));
                                        }
                                        // The builder length before and after the append gives the
                                        // size of this section's markup alone, for the debug log.
                                        var sectionHtmlStartLength = activitiesHtml.Length;
                                        activitiesHtml.Append(FormatSectionContent(section, true, riskScoreColorConfig, exportData.UserIdNameMap)); // hideRiskAssessmentName = true
                                        _logger.Debug(
                                            "[RiskAssessmentPDF] Section formatted for UID: {Uid}. SectionName={SecName}, CheckCount={CheckCount}, SectionHtmlChars={Chars}",
                                            exportData.RiskAssessment.Uid,
                                            section.SectionName,
                                            section.Checks?.Count ?? 0,
                                            activitiesHtml.Length - sectionHtmlStartLength);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Activity and type names are HTML-encoded before insertion; a null
                        // TypeName leaves the parentheses empty.
                        activitiesHtml.AppendFormat("<h3 style='text-align:center;'>Activity: {0} (Type: {1})</h3>", HttpUtility.HtmlEncode(activity.Name), HttpUtility.HtmlEncode(activity.TypeName));
                        if (activity.SubActivities != null && activity.SubActivities.Any())
                        {
                            foreach (var subActivity in activity.SubActivities)
                            {
                                if (!hideSubActivityName)
                                {
                                    activitiesHtml.AppendFormat("<h4>Sub-Activity: {0} (Type: {1})</h4>", HttpUtility.HtmlEncode(subActivity.Name), HttpUtility.HtmlEncode(subActivity.TypeName));
                                }

                                var sections = subActivity.Configuration?["Sections"]?.ToObject<List<RiskAssessmentSection>>();
                                _logger.Debug(
                                    "[RiskAssessmentPDF] Processing sub-activity for UID: {Uid}. SubActivityName={SubName}, SectionCount={SecCount}",
                                    exportData.RiskAssessment.Uid,
                                    subActivity.Name,
                                    sections?.Count ?? 0);
                                if (sections != null && sections.Any())
                                {
                                    foreach (var section in sections)
                                    {
                                        // Unlike the other layout, every section gets an h5
                                        // heading, even when its name is blank.
                                        if (hideSubActivityName && section.IsMainSection)
                                        {
                                            activitiesHtml.AppendFormat("<h5>Sub-Activity: {0}</h5>", HttpUtility.HtmlEncode(section.SectionName));
                                        }
                                        else
                                        {
                                            activitiesHtml.AppendFormat("<h5>Section: {0}</h5>", HttpUtility.HtmlEncode(section.SectionName));
                                        }

                                        var sectionHtmlStartLength = activitiesHtml.Length;
                                        // Passing false selects the multi-column grid layout in
                                        // FormatSectionContent.
                                        activitiesHtml.Append(FormatSectionContent(section, false, riskScoreColorConfig, exportData.UserIdNameMap));
                                        _logger.Debug(
                                            "[RiskAssessmentPDF] Section formatted for UID: {Uid}. SectionName={SecName}, CheckCount={CheckCount}, SectionHtmlChars={Chars}",
                                            exportData.RiskAssessment.Uid,
                                            section.SectionName,
                                            section.Checks?.Count ?? 0,
                                            activitiesHtml.Length - sectionHtmlStartLength);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The byte count is taken from a string copy of the builder. It exceeds the character
            // count when the markup holds non-ASCII text, e.g. "é" is one character but two UTF-8
            // bytes.
            _logger.Info("[RiskAssessmentPDF] Dynamic sections build completed for UID: {Uid}. TotalDynamicSectionsChars={Chars}, TotalDynamicSectionsBytes={Bytes}",
                exportData.RiskAssessment.Uid,
                activitiesHtml.Length,
                System.Text.Encoding.UTF8.GetByteCount(activitiesHtml.ToString()));

            // Attachments processing
            var attachmentsAudioHtml = string.Empty;
            var attachmentsVideosHtml = string.Empty;
            var attachmentsImagesHtml = string.Empty;
            var attachmentsFilesHtml = string.Empty;

            _logger.Debug("[RiskAssessmentPDF] Attachments processing started for UID: {Uid}. TotalAttachments={Count}",
                exportData.RiskAssessment.Uid,
                exportData.RiskAssessment.Attachments?.Count ?? 0);

            // Attachments are split by AttachmentType into four URL lists, and types outside these
            // four are dropped. Each URL is the media server URL plus the stored path, with every
            // backslash turned into a slash, e.g. path "ra\12\a.mp3" becomes "<media
            // url>ra/12/a.mp3".
            if (exportData.RiskAssessment.Attachments != null && exportData.RiskAssessment.Attachments.Any())
            {
                var audios = exportData.RiskAssessment.Attachments.Where(a => a.AttachmentType == AttachmentTypeDBO.Audio).Select(a => $"{mediaServerUrl}{a.Path}".Replace("\\", "/")).ToList();
                var videos = exportData.RiskAssessment.Attachments.Where(a => a.AttachmentType == AttachmentTypeDBO.Video).Select(a => $"{mediaServerUrl}{a.Path}".Replace("\\", "/")).ToList();
                var images = exportData.RiskAssessment.Attachments.Where(a => a.AttachmentType == AttachmentTypeDBO.Image).Select(a => $"{mediaServerUrl}{a.Path}".Replace("\\", "/")).ToList();
                var files = exportData.RiskAssessment.Attachments.Where(a => a.AttachmentType == AttachmentTypeDBO.File).Select(a => $"{mediaServerUrl}{a.Path}".Replace("\\", "/")).ToList();
                _logger.Debug(
                    "[RiskAssessmentPDF] Attachment breakdown for UID: {Uid}. Audios={A}, Videos={V}, Images={I}, Files={F}",
                    exportData.RiskAssessment.Uid, audios.Count, videos.Count, images.Count, files.Count);

                // One builder is reused for all four groups. It is cleared after each group, so
                // each captured string holds only that group's links.
                var attachmentsHtmlBuilder = new StringBuilder();

                if (audios != null && audios.Any())
                {
                    int audioCount = 1;
                    foreach (var audio in audios)
                    {
                        // Links are numbered from 1 in list order, so the labels read Audio 1,
                        // Audio 2, and so on.
                        attachmentsHtmlBuilder.Append($"<a href='{audio}' class='incident-audio-video-file' target='_blank'>Audio {audioCount++}</a>");
                    }
                    attachmentsAudioHtml = attachmentsHtmlBuilder.ToString();
                }
                attachmentsHtmlBuilder.Clear();

                if (videos != null && videos.Any())
                {
                    int videoCount = 1;
                    foreach (var video in videos)
                    {
                        attachmentsHtmlBuilder.Append($"<a href='{video}' class='incident-audio-video-file' target='_blank'>Video {videoCount++}</a>");
                    }
                    attachmentsVideosHtml = attachmentsHtmlBuilder.ToString();
                }
                attachmentsHtmlBuilder.Clear();

                if (files != null && files.Any())
                {
                    int fileCount = 1;
                    foreach (var file in files)
                    {
                        attachmentsHtmlBuilder.Append($"<a href='{file}' class='incident-audio-video-file' target='_blank'>File {fileCount++}</a>");
                    }
                    attachmentsFilesHtml = attachmentsHtmlBuilder.ToString();
                }
                attachmentsHtmlBuilder.Clear();

                // Images are wrapped in a grid container, with each thumbnail linking to its
                // full-size URL and alt text numbered from 1.
                if (images != null && images.Any())
                {
                    attachmentsHtmlBuilder.Append("<div class='image-grid-container'>");
                    int imageCount = 1;
                    foreach (var image in images)
                    {
                        attachmentsHtmlBuilder.Append($"<a href='{image}' target='_blank'><img src='{image}' alt='Image {imageCount++}' class='image-grid'></a>");
                    }
                    attachmentsHtmlBuilder.Append("</div>");
                    attachmentsImagesHtml = attachmentsHtmlBuilder.ToString();
                }

                _logger.Debug(
                    "[RiskAssessmentPDF] Attachment HTML built for UID: {Uid}. AudioHtmlChars={A}, VideoHtmlChars={V}, ImageHtmlChars={I}, FileHtmlChars={F}",
                    exportData.RiskAssessment.Uid,
                    attachmentsAudioHtml.Length,
                    attachmentsVideosHtml.Length,
                    attachmentsImagesHtml.Length,
                    attachmentsFilesHtml.Length);
            }

            // The signature table is built only when signature columns are configured; with none,
            // its placeholder is filled with an empty string.
            var signatureSection = (signatureData != null && signatureData.Any())
                ? BuildSignatureSection(signatureData, exportData.RiskAssessment.Approvers, exportData.SignatureFallback)
                : string.Empty;
            _logger.Debug("[RiskAssessmentPDF] Signature section built for UID: {Uid}. SignatureSectionChars={Chars}",
                exportData.RiskAssessment.Uid, signatureSection.Length);

            //Build history placeholder.
            var history = BuildRiskAssessmentHistoryHtml(
                historyList: exportData.RiskAssessmentHistory,
                mediaServerUrl: mediaServerUrl,
                timeZone: exportData.TimeZone);
            _logger.Debug("[RiskAssessmentPDF] History HTML built for UID: {Uid}. HistoryRecordCount={Count}, HistoryHtmlChars={Chars}",
                exportData.RiskAssessment.Uid, exportData.RiskAssessmentHistory?.Count ?? 0, history.Length);

            // Each entry pairs a Placeholder name with its Content. Free-text fields are
            // HTML-encoded here, while the prebuilt fragments (banner, activities, attachments,
            // history, signatures) are already markup and go in unchanged. Times use the 12-hour
            // "hh:mm:ss tt" form, so 14:05:09 renders as 02:05:09 PM. EffectiveDate uses
            // ModifiedOn only when the status name is exactly "Approved", compared
            // case-sensitively.
            List<ContentMetaData> contents = new List<ContentMetaData>
            {
                new ContentMetaData { Placeholder = "OrganisationBanner", Content = organisationBanner },
                new ContentMetaData { Placeholder = "ProductLogo", Content = productLogo ?? string.Empty },
                new ContentMetaData { Placeholder = "UID", Content = exportData.RiskAssessment.Uid ?? DefaultNaValue },
                new ContentMetaData { Placeholder = "Title", Content = HttpUtility.HtmlEncode(exportData.RiskAssessment.Title ?? DefaultNaValue) },
                new ContentMetaData { Placeholder = "DocumentNumber", Content = HttpUtility.HtmlEncode(exportData.RiskAssessment.DocumentNumber ?? DefaultNaValue) },
                new ContentMetaData { Placeholder = "Department", Content = HttpUtility.HtmlEncode(exportData.RiskAssessment.DepartmentName ?? DefaultNaValue)},
                new ContentMetaData { Placeholder = "Company", Content = HttpUtility.HtmlEncode(exportData.RiskAssessment.CompanyName ?? DefaultNaValue) },
                new ContentMetaData { Placeholder = "SiteName", Content = HttpUtility.HtmlEncode(exportData.RiskAssessment.SiteName ?? DefaultNaValue) },
                new ContentMetaData { Placeholder = "RiskAssessmentType", Content = exportData.RiskAssessment.RiskAssessmentTypeName ?? DefaultNaValue },
                new ContentMetaData { Placeholder = "Status", Content = exportData.RiskAssessment.RiskAssessmentStatusName ?? DefaultNaValue },
                new ContentMetaData { Placeholder = "NextRevisionDate", Content = exportData.RiskAssessment.NextRevisionDate?.ToString("dd-MMM-yyyy") ?? DefaultNaValue },
                new ContentMetaData { Placeholder = "RevisionNumber", Content = exportData.RiskAssessment.RevisionNumber?.ToString() ?? DefaultNaValue },
                new ContentMetaData { Placeholder = "CreatedBy", Content = HttpUtility.HtmlEncode(exportData.RiskAssessment.CreatedByName ?? DefaultNaValue) },
                new ContentMetaData { Placeholder = "CreatedOn", Content = exportData.RiskAssessment.CreatedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") },
                new ContentMetaData { Placeholder = "ModifiedOn", Content = exportData.RiskAssessment.ModifiedOn.ToString("dd-MMM-yyyy hh:mm:ss tt") },
                new ContentMetaData { Placeholder = "ApprovedByName", Content = HttpUtility.HtmlEncode(exportData.RiskAssessment.ApprovedByNames ?? DefaultNaValue) },
                new ContentMetaData { Placeholder = "PublishedDate", Content = exportData.RiskAssessment.PublishedDate?.ToString("dd-MMM-yyyy hh:mm:ss tt") ?? DefaultNaValue },
                new ContentMetaData { Placeholder = "Activities", Content = activitiesHtml.ToString() },
                new ContentMetaData { Placeholder = "AttachmentAudios", Content = string.IsNullOrWhiteSpace(attachmentsAudioHtml) ? DefaultNaValue : attachmentsAudioHtml },
                new ContentMetaData { Placeholder = "AttachmentVideos", Content = string.IsNullOrWhiteSpace(attachmentsVideosHtml) ? DefaultNaValue : attachmentsVideosHtml },
                new ContentMetaData { Placeholder = "AttachmentImages", Content = string.IsNullOrWhiteSpace(attachmentsImagesHtml) ? DefaultNaValue : attachmentsImagesHtml },
                new ContentMetaData { Placeholder = "AttachmentFiles", Content = string.IsNullOrWhiteSpace(attachmentsFilesHtml) ? DefaultNaValue : attachmentsFilesHtml },
                new ContentMetaData { Placeholder = "History", Content = history },
                new ContentMetaData { Placeholder = "RevisionDate", Content = exportData.RiskAssessment.CreatedOn.ToString("dd-MMM-yyyy") },
                new ContentMetaData { Placeholder = "EffectiveDate", Content = exportData.RiskAssessment.RiskAssessmentStatusName == "Approved" ? exportData.RiskAssessment.ModifiedOn.ToString("dd-MMM-yyyy") : DefaultNaValue },
                new ContentMetaData { Placeholder = "SignatureSection", Content = signatureSection }
            };
            //Content size analytics
            long totalChars = contents.Sum(c => c.Content?.Length ?? 0);
            // Sizes are computed over all placeholder contents, and null contents count as zero.
            long totalBytes = contents.Sum(c => System.Text.Encoding.UTF8.GetByteCount(c.Content ?? string.Empty));
            _logger.Info(
                "[RiskAssessmentPDF] Content list assembled for UID: {Uid}. ItemCount={Count}, TotalChars={Chars}, TotalBytes={Bytes}, TotalKB={KB:F2}",
                exportData.RiskAssessment.Uid,
                contents.Count,
                totalChars,
                totalBytes,
                totalBytes / 1024.0);
            // Logs each placeholder's character length, e.g. "Activities=5120chars", to show which
            // fragment dominates the payload.
            _logger.Info(
                "[RiskAssessmentPDF] Content list per-item breakdown for UID: {Uid}. Items=[{Items}]",
                exportData.RiskAssessment.Uid,
                string.Join(", ", contents.Select(c => $"{c.Placeholder}={c.Content?.Length ?? 0}chars")));

            json2htmlStopwatch.Stop();
            _logger.Info("[RiskAssessmentPDF] JSON-to-HTML payload build completed for UID: {Uid} in {ElapsedMs} ms.",
                exportData.RiskAssessment.Uid, json2htmlStopwatch.ElapsedMilliseconds);

            // The converter timing is stopped on both the success and the failure path before
            // anything is logged.
            var htmlToPdfStopwatch = Stopwatch.StartNew();
            try
            {
                _logger.Info("[RiskAssessmentPDF] HTML-to-PDF generation starting for UID: {Uid}. OutputFilePath={OutputPath}, TemplatePath={TemplatePath}",
                    exportData.RiskAssessment.Uid, exportData.OutputFilePath, fullFilePath);
                // Passes the converter path, the resolved template path, the content list and the
                // output path to the PDF library; the output is expected at OutputFilePath once
                // the call returns.
                PdfDocumentGenerator.GeneratePdfByTemplate(htmlToPdfConverter, fullFilePath, contents, exportData.OutputFilePath);
                htmlToPdfStopwatch.Stop();
                // A value of -1 means no file was found at the output path after the call
                // returned; the KB figure is then negative too.
                long pdfSizeBytes = File.Exists(exportData.OutputFilePath) ? new FileInfo(exportData.OutputFilePath).Length : -1;
                _logger.Info(
                    "[RiskAssessmentPDF] HTML-to-PDF generation completed for UID: {Uid} in {ElapsedMs} ms. OutputFileSizeBytes={SizeBytes}, OutputFileSizeKB={SizeKB:F2}",
                    exportData.RiskAssessment.Uid, htmlToPdfStopwatch.ElapsedMilliseconds, pdfSizeBytes, pdfSizeBytes / 1024.0);
            }
            catch (Exception ex)
            {
                htmlToPdfStopwatch.Stop();
                _logger.Error(ex, "[RiskAssessmentPDF] HTML-to-PDF generation failed for UID: {Uid} after {ElapsedMs} ms.",
                    exportData.RiskAssessment.Uid, htmlToPdfStopwatch.ElapsedMilliseconds);
                // A bare throw keeps the original stack trace for the caller after the failure is
                // logged.
                throw;
            }
        }

        /// <summary>
        /// Renders one section as an HTML table, followed by an optional attachments table. The
        /// hideRiskAssessmentName flag chooses between one label/value row per check and a grid of
        /// at most four cells per row. riskColorConfig maps integer risk scores to CSS colours for
        /// equation checks, and userIdNameMap is passed on when resolving other values.
        /// </summary>
        private static string FormatSectionContent(RiskAssessmentSection section, bool hideRiskAssessmentName, Dictionary<int, string> riskColorConfig, Dictionary<int, string> userIdNameMap = null)
        {
            // Expect the RiskAssessmentSection DTO to include a property Checks (List of check DTOs).
            if (section == null || section.Checks == null || !section.Checks.Any())
            {
                // A null section, a missing check list and an empty check list all yield a blank
                // paragraph; the section's files are not rendered in that case either.
                return "<p> </p>";
            }

            var sb = new StringBuilder();

            if (hideRiskAssessmentName)
            {
                // When hideRiskAssessmentName is true, each check is rendered on its own row.
                // The left cell shows the check name (if available),
                // and the right cell shows the check value.

                sb.Append("<table class='section-table' style='border-collapse: collapse; width: 100%;'>");

                foreach (var check in section.Checks)
                {
                    // Starts from the raw value, or DefaultNaValue when it is blank; each branch
                    // below then replaces it.
                    string cellValue = string.IsNullOrWhiteSpace(check.Value?.ToString()) ? DefaultNaValue : check.Value.ToString();
                    string tdStyle = "width:60%; border:1px solid #000; padding:6px;";

                    // Equation checks show an integer risk score, with an optional background
                    // colour taken from riskColorConfig.
                    if (string.Equals(check.Type, "equation", StringComparison.OrdinalIgnoreCase))
                    {
                        int riskValue = 0;
                        if (check.Value != null)
                        {
                            // A value that does not parse as an integer leaves riskValue at 0,
                            // e.g. "12" gives 12 but "4.5" or "high" gives 0. A 0 is then looked
                            // up in the colour map like any other score.
                            int.TryParse(check.Value.ToString(), out riskValue);
                        }

                        string cellbgColor = string.Empty;
                        // Only scores present as keys get a colour, e.g. a map with 12 → "#FF0000"
                        // makes a score of 12 red and bold, while 11 keeps the plain style.
                        if (riskColorConfig != null && riskColorConfig.TryGetValue(riskValue, out cellbgColor))
                        {
                            tdStyle += $" background-color:{cellbgColor}; font-weight:bold;";
                        }
                        cellValue = riskValue.ToString();
                    }
                    else if (string.Equals(check.Type, "static_media", StringComparison.OrdinalIgnoreCase))
                    {
                        // static_media values are media paths. The URL is built like the
                        // attachment URLs and HTML-encoded because it goes into both the href and
                        // the src attribute.
                        var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                        string imgPath = HttpUtility.HtmlEncode($"{mediaServerUrl}{check.Value}".Replace("\\", "/"));
                        cellValue = $"<div style='text-align:center;'><a href='{imgPath}' target='_blank'><img src='{imgPath}' alt='Image' style='width:100%; height:auto;' class='image-grid'></a></div>";
                    }
                    else cellValue = ResolveRiskAssessmentCheckValue(check, userIdNameMap);

                    sb.Append("<tr>");
                    // A check with a blank label gets a single full-width cell instead of the
                    // label/value pair.
                    if (check != null && !string.IsNullOrWhiteSpace(check.Check))
                    {
                        // Left cell: check name, if available.
                        sb.AppendFormat("<td style='width:30%; font-weight:bold; border:1px solid #000; padding:6px;'>{0}</td>", HttpUtility.HtmlEncode(check.Check));
                        // Right cell: check value with the determined style.
                        sb.AppendFormat("<td style='width:70%; border:1px solid #000; padding:6px; {1}'>{0}</td>", cellValue, tdStyle);
                    }
                    else
                    {
                        // If no check name exists, span the entire width with the value.
                        sb.AppendFormat("<td style='width:100%; border:1px solid #000; padding:6px; {1}'>{0}</td>", cellValue, tdStyle);
                    }
                    sb.Append("</tr>");
                }

                sb.Append("</table>");
            }
            else
            {
                // Determine the number of columns: allow up to 4 columns per row.
                int totalChecks = section.Checks.Count;
                // Sections with 1 to 3 checks use that many columns, and sections with 4 or more
                // use 4; Math.Max keeps the count at least 1. For example, 2 checks give 2 columns
                // of 50%, and 5 checks give 4 columns of 25%.
                int columns = Math.Max(1, totalChecks > 3 ? 4 : totalChecks);

                double columnWidthPercent = 100.0 / columns;

                sb.Append("<table class='section-table' style='border-collapse: collapse; width: 100%;'>");

                for (int j = 0; j < totalChecks; j++)
                {
                    // A row opens at each multiple of columns and closes after the column limit or
                    // at the last check. With 5 checks and 4 columns, rows open at j=0 and j=4 and
                    // close at j=3 and j=4, so the second row is one cell wide.
                    if (j % columns == 0)
                        sb.Append("<tr>");

                    var check = section.Checks[j];
                    string cellStyle = $"border:1px solid #000; padding:5px; width:{columnWidthPercent}%;";

                    if (string.Equals(check.Type, "equation", StringComparison.OrdinalIgnoreCase))
                    {
                        int riskValue = 0;
                        if (check.Value != null)
                        {
                            int.TryParse(check.Value.ToString(), out riskValue);
                        }

                        string cellbgColor = string.Empty;
                        if (riskColorConfig != null && riskColorConfig.TryGetValue(riskValue, out cellbgColor))
                        {
                            cellStyle += $" background-color:{cellbgColor}; font-weight:bold;";
                        }
                        // The score is written as the parsed integer, so an unparsable value
                        // prints as 0.
                        sb.AppendFormat("<td style='{0}'>{1}</td>", cellStyle, riskValue);
                    }
                    else
                    {
                        // Render each cell using a consistent logic.
                        sb.AppendFormat("<td style='{0}'>", cellStyle);
                        if (string.Equals(check.Type, "checkbox", StringComparison.OrdinalIgnoreCase))
                        {
                            // Checkbox cells show the encoded label beside a disabled checkbox,
                            // ticked when IsCheckValueTrue accepts the value.
                            bool isChecked = IsCheckValueTrue(check.Value);
                            sb.AppendFormat("{0} <input type='checkbox' {1} disabled />", HttpUtility.HtmlEncode(check.Check), isChecked ? "checked='checked'" : "");
                        }
                        else if (string.Equals(check.Type, "radiobutton", StringComparison.OrdinalIgnoreCase) || string.Equals(check.Type, "radio", StringComparison.OrdinalIgnoreCase))
                        {
                            // Radio values render as Yes for true or "1", as No for "0" or "false"
                            // in any case, and otherwise as the encoded raw value, e.g. "Maybe"
                            // prints as Maybe.
                            if (IsCheckValueTrue(check.Value))
                            {
                                sb.AppendFormat("{0}: <strong>Yes</strong>", HttpUtility.HtmlEncode(check.Check));
                            }
                            else if (check.Value?.ToString() == 0.ToString() || check.Value?.ToString()?.ToLower() == "false")
                            {
                                sb.AppendFormat("{0}: <strong>No</strong>", HttpUtility.HtmlEncode(check.Check));
                            }
                            else
                            {
                                sb.AppendFormat("{0}: <strong>{1}</strong>", HttpUtility.HtmlEncode(check.Check), HttpUtility.HtmlEncode(check.Value?.ToString()));
                            }
                        }
                        else
                        {
                            // Other types go through ResolveRiskAssessmentCheckValue. The label is
                            // bold and HTML-encoded, and the resolved value is inserted as
                            // returned.
                            string cellValue = ResolveRiskAssessmentCheckValue(check, userIdNameMap);
                            sb.AppendFormat("<strong>{0}</strong>: {1}", HttpUtility.HtmlEncode(check.Check), cellValue);
                        }
                        sb.Append("</td>");
                    }

                    // Close the row after reaching the column limit or at the end of the list.
                    if ((j + 1) % columns == 0 || j == totalChecks - 1)
                        sb.Append("</tr>");
                }
                sb.Append("</table>");
            }

            // Append attachments if available.
            if (section.SectionFiles != null && section.SectionFiles.Any())
            {
                // Section files are split into one row holding a grid of all images, then one row
                // per non-image file. The image row is written even when the section has no
                // images.
                var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                sb.Append("<table class='attachments'>");

                sb.Append("<tr><th>Attachments</th></tr>");

                // Add images first.
				sb.Append("<tr><td>");
			    sb.Append("<div class='image-grid-container'>");
                foreach (var file in section.SectionFiles)
				{
					string fileUrl = $"{mediaServerUrl}{file.Value}".Replace("\\", "/");
					// FileType is compared case-insensitively via ToLower. A null FileType counts
					// as non-image, so such files appear as links in the second pass.
					if ((file.FileType?.ToLower() == "image"))
					{
                        sb.AppendFormat("<a href='{0}' target='_blank'><img src='{0}' alt='Image' class='image-grid'></a>", HttpUtility.HtmlEncode(fileUrl));
                    }
				}
                sb.Append("</div></td></tr>");

                // Add non-image files in a separate row.
                foreach (var file in section.SectionFiles)
                {
                    string fileUrl = $"{mediaServerUrl}{file.Value}".Replace("\\", "/");
                    if ((file.FileType?.ToLower() != "image"))
                    {
                        sb.Append("<tr><td>");
                        // The link text is the last segment of the URL, e.g. value "docs\plan.pdf"
                        // becomes ".../docs/plan.pdf" with the text "plan.pdf".
                        sb.AppendFormat("<a href='{0}' target='_blank' class='attachment-link'>{1}</a>", HttpUtility.HtmlEncode(fileUrl), HttpUtility.HtmlEncode(Path.GetFileName(fileUrl)));
                        sb.Append("</td></tr>");
                    }
                }

                sb.Append("</table>");
            }

            // Log entries from this method carry the section name but no UID.
            _logger.Debug(
                "[RiskAssessmentPDF] FormatSectionContent completed. SectionName={SecName}, CheckCount={CheckCount}, SectionFileCount={FileCount}, OutputChars={Chars}",
                section.SectionName, section.Checks?.Count ?? 0, section.SectionFiles?.Count ?? 0, sb.Length);

            return sb.ToString();
        }

        /// <summary>
        /// Turns a non-equation check's stored value into display text. Checkboxes map to Checked
        /// or Unchecked, and text and textarea go to line-break formatting. Every other type is
        /// resolved by CheckValueProcessor using the check's options and the user map, with
        /// DefaultNaValue returned when the result is blank.
        /// </summary>
        private static string ResolveRiskAssessmentCheckValue(RiskAssessmentSectionCheck check, Dictionary<int, string> userIdNameMap = null)
        {
            if (check == null) return DefaultNaValue;

            // Normalize type string to match CheckValueProcessor expectations
            string typeNorm = check.Type ?? string.Empty;
            // raw is null when the value is null, and it is passed on unchanged.
            string raw = check.Value?.ToString();

            if (string.Equals(typeNorm, "checkbox", StringComparison.OrdinalIgnoreCase))
            {
                return IsCheckValueTrue(check.Value) ? "Checked" : "Unchecked";
            }

            // The normalized, lower-cased type only decides the text/textarea shortcut;
            // ResolveCheckValueByType below still receives the unnormalized type string.
            string type = Helpers.CheckValueProcessor.NormalizeCheckType(typeNorm).ToLowerInvariant();
            JArray optionsArr = null;
            if (check.CheckOptions != null && check.CheckOptions.Any())
            {
                // Options become a JArray of objects with OptionId as a string plus OptionText,
                // e.g. option 5 "Low" becomes {"OptionId":"5","OptionText":"Low"}. With no options
                // the array stays null.
                optionsArr = new JArray();
                foreach (var opt in check.CheckOptions)
                {
                    optionsArr.Add(new JObject { ["OptionId"] = opt.OptionId.ToString(), ["OptionText"] = opt.OptionText });
                }
            }

            if (type == "text" || type == "textarea")
            {
                return Helpers.CheckValueProcessor.FormatTextWithLineBreaks(raw);
            }

            string resolved = Helpers.CheckValueProcessor.ResolveCheckValueByType(typeNorm, raw, optionsArr, null, true, userIdNameMap);
            if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
            return DefaultNaValue;
        }

        /// <summary>
        /// Returns true for a bool true, or for any value whose string form is "true" in any case
        /// or "1". Everything else is false, including null, "yes" and 2.
        /// </summary>
        private static bool IsCheckValueTrue(object value)
        {
            if (value == null) return false;
            if (value is bool) return (bool)value;
            var str = value.ToString();
            if (string.Equals(str, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(str, "1", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(str, 1.ToString(), StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(str, 1.ToString(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Builds table rows for the history placeholder: one row of date, commenter, comment and
        /// attachment links for each record that has a comment. Dates are converted to the given
        /// time zone and formatted with DATE_FORMAT.
        /// </summary>
        private static string BuildRiskAssessmentHistoryHtml(
            List<RiskAssessmentHistoryDBO> historyList,
            string mediaServerUrl,
            string timeZone)
        {
            if (historyList == null || !historyList.Any())
            {
                // The empty case returns a single row spanning four columns, matching the four
                // cells each record row writes.
                return "<tr><td colspan='4'>NA</td></tr>";
            }

            var historyHtml = new StringBuilder();

            // A single entry holds the whole list, so the outer loop runs once and records keep
            // their input order.
            var groupedHistory = new Dictionary<string, List<RiskAssessmentHistoryDBO>>
            {
                { "dummy", historyList  }
            };

            foreach (var group in groupedHistory)
            {
                foreach (var history in group.Value)
                {
                    bool hasComment = !string.IsNullOrWhiteSpace(history.Comments);

                    // The date is converted for every record, even one that gets no row, and
                    // DATE_FORMAT is re-read from configuration each time.
                    string createdDate = TimeConverter
                        .LocalTime(history.CreatedOn, timeZone)
                        .ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);

                    string commentedBy = history.CommentedByDisplayName ?? DefaultNaValue;

                    // Row tags wrap a record only when it has a comment. The attachment markup
                    // below is appended either way, so a record without a comment has its links
                    // appended outside any row.
                    if (hasComment)
                    {
                        historyHtml.Append("<tr>");
                        historyHtml.AppendFormat("<td>{0}</td>", createdDate);
                        historyHtml.AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(commentedBy));
                        historyHtml.AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(history.Comments));
                        historyHtml.Append("<td>");
                    }

                    if (history.HistoryAttachments != null && history.HistoryAttachments.Any())
                    {
                        _logger.Debug("[RiskAssessmentPDF] History record attachments: CommentedBy={CommentedBy}, AttachmentCount={Count}",
                            commentedBy, history.HistoryAttachments.Count);
                        // URLs are built the same way as the top-level attachments: media server
                        // URL plus path, with backslashes turned into slashes.
                        var audios = history.HistoryAttachments
                            .Where(a => a.AttachmentType == AttachmentTypeDBO.Audio)
                            .Select(a => $"{mediaServerUrl}{a.Path}".Replace("\\", "/"))
                            .ToList();

                        var videos = history.HistoryAttachments
                            .Where(a => a.AttachmentType == AttachmentTypeDBO.Video)
                            .Select(a => $"{mediaServerUrl}{a.Path}".Replace("\\", "/"))
                            .ToList();

                        var images = history.HistoryAttachments
                            .Where(a => a.AttachmentType == AttachmentTypeDBO.Image)
                            .Select(a => $"{mediaServerUrl}{a.Path}".Replace("\\", "/"))
                            .ToList();

                        var files = history.HistoryAttachments
                            .Where(a => a.AttachmentType == AttachmentTypeDBO.File)
                            .Select(a => $"{mediaServerUrl}{a.Path}".Replace("\\", "/"))
                            .ToList();

                        // Each link ends with a line break so audios, videos and files stack
                        // vertically; numbering restarts at 1 for every record and every type.
                        if (audios != null && audios.Any())
                        {
                            int audioNo = 1;
                            foreach (var audio in audios)
                            {
                                historyHtml.Append($"<a href='{audio}' class='history-audio-video-file' target='_blank'>Audio {audioNo++}</a><br/>");
                            }
                        }

                        if (videos != null && videos.Any())
                        {
                            int videoNo = 1;
                            foreach (var video in videos)
                            {
                                historyHtml.Append($"<a href='{video}' class='history-audio-video-file' target='_blank'>Video {videoNo++}</a><br/>");
                            }
                        }

                        if (files != null && files.Any())
                        {
                            int fileNo = 1;
                            foreach (var file in files)
                            {
                                historyHtml.Append($"<a href='{file}' class='history-audio-video-file' target='_blank'>File {fileNo++}</a><br/>");
                            }
                        }

                        // Images come last, in a grid container, matching the order used for the
                        // main attachments.
                        if (images != null && images.Any())
                        {
                            historyHtml.Append("<div class='image-grid-container'>");
                            int imageNo = 1;
                            foreach (var image in images)
                            {
                                historyHtml.Append($"<a href='{image}' target='_blank'><img src='{image}' alt='Image {imageNo++}' class='image-grid'></a>");
                            }
                            historyHtml.Append("</div>");
                        }
                    }

                    if (hasComment)
                    {
                        historyHtml.Append("</td>");
                        historyHtml.Append("</tr>");
                    }
                }
            }

            _logger.Debug("[RiskAssessmentPDF] BuildRiskAssessmentHistoryHtml completed. HistoryRecordCount={Count}, OutputChars={Chars}",
                historyList.Count, historyHtml.Length);
            return historyHtml.ToString();
        }

        /// <summary>
        /// Builds a two-row table. The header row has one cell per configured signature label plus
        /// "Approved By". In the value row, column i shows the approver whose Sequence is i + 1,
        /// and columns without an approved approver may be filled from submit/publish info by
        /// ResolveSignatureFallback.
        /// </summary>
        private static string BuildSignatureSection(
            List<SignatureConfigSchema> signatureData,
            List<RiskAssessmentApproverResponseDTO> approvers,
            HiraSignatureFallbackInfo signatureFallback)
        {
            var sb = new StringBuilder();
            sb.Append("<div class='approval-section'>");
            sb.Append("<h4>Signatures</h4>");
            sb.Append("<table>");

            // Ensure approvers list is non-null and sorted by sequence
            approvers = approvers ?? new List<RiskAssessmentApproverResponseDTO>();
            // OrderBy is stable, so when several approvers share a Sequence, the first in the
            // input list wins the lookup below.
            var sortedApprovers = approvers.OrderBy(a => a.Sequence).ToList();

            // Define how many columns you want:
            int numberOfCols = signatureData.Count;

            //Get date format from config appsettings.
            string dateFormat = ConfigurationManager.AppSettings["DATE_FORMAT"];

            // Start header row
            sb.Append("<tr>");
            foreach (var col in signatureData)
            {
                // A null config entry or a null label shows the literal "NA" as its header.
                var label = col?.Labels ?? "NA";
                sb.AppendFormat("<th>{0}</th>", HttpUtility.HtmlEncode(label)); // Label
            }
            // Last column: Approved By
            sb.Append("<th>Approved By</th>");
            sb.Append("</tr>");

            sb.Append("<tr>");

            // The date comes from ModifiedOn whenever a matching approver exists, whether or not
            // IsApproved is set. For example, an approver with Sequence 2, name "A", IsApproved
            // true and a ModifiedOn fills column 1 with "A at <ModifiedOn in DATE_FORMAT>".
            for (int i = 0; i < numberOfCols; i++)
            {
                // Find approver matching this column’s sequence
                var approver = sortedApprovers.FirstOrDefault(a => a.Sequence == (i + 1));

                // Determine the approver name
                string approverName = (approver != null && !string.IsNullOrWhiteSpace(approver.ApproverName) && approver.IsApproved)
                    ? approver.ApproverName
                    : DefaultNaValue;

                // Determine the approved date
                string approvedDate = approver?.ModifiedOn != null
                    ? approver.ModifiedOn.Value.ToString(dateFormat)
                    : "";

                // Combine them in #2 <td> cells
                string approverValue = string.IsNullOrEmpty(approvedDate)
                    ? approverName
                    : $"{approverName} at {approvedDate}";

                // If #2 (approverName) is negative or empty, then #3 => "NA"
                string cellText = string.IsNullOrWhiteSpace(approverName) || approverName == "NA"
                    ? "NA"
                    : approverValue;

                // Fallback from submit/publish tracking when this signature row has no approver record
                if (cellText == "NA")
                {
                    // The fallback is chosen by this column's label text, not by its position.
                    string fallback = ResolveSignatureFallback(
                        signatureData[i]?.Labels,
                        signatureFallback,
                        dateFormat);
                    if (!string.IsNullOrEmpty(fallback))
                    {
                        cellText = fallback;
                    }
                }

                // The final text is HTML-encoded here, so approver names and fallback names render
                // as plain text.
                sb.AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(cellText)); // Output the final text
            }

            // Extra cell for spacing or placeholder
            sb.Append("<td></td>");
            // With the empty cell just written, the value row has signatureData.Count + 1 cells,
            // matching the header row's labels plus "Approved By".
            sb.Append("</tr>");

            sb.Append("</table>");
            sb.Append("</div>");
            _logger.Debug("[RiskAssessmentPDF] BuildSignatureSection completed. SignatureConfigCount={ConfigCount}, ApproverCount={ApproverCount}, OutputChars={Chars}",
                signatureData.Count, approvers.Count, sb.Length);
            return sb.ToString();
        }

        /// <summary>
        /// These labels are matched after trimming and ignoring case, to decide which fallback name
        /// applies to a column.
        /// </summary>
        private const string SignatureLabelPreparedBy = "Prepared By";
        private const string SignatureLabelReviewedBy = "Reviewed By";

        /// <summary>
        /// Returns the submitter for a "Prepared By" label and the publisher for "Reviewed By",
        /// each only when that name is non-blank. Any other label, a blank label or missing
        /// fallback info gives null, which leaves the caller's text unchanged. For example, label "
        /// prepared by " with SubmittedByName "B" and no SubmittedOn yields "B".
        /// </summary>
        private static string ResolveSignatureFallback(
            string label,
            HiraSignatureFallbackInfo signatureFallback,
            string dateFormat)
        {
            if (signatureFallback == null || string.IsNullOrWhiteSpace(label))
                return null;

            var normalizedLabel = label.Trim();
            if (normalizedLabel.Equals(SignatureLabelPreparedBy, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(signatureFallback.SubmittedByName))
            {
                return FormatFallbackCell(
                    signatureFallback.SubmittedByName,
                    signatureFallback.SubmittedOn,
                    dateFormat);
            }

            if (normalizedLabel.Equals(SignatureLabelReviewedBy, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(signatureFallback.PublishedByName))
            {
                return FormatFallbackCell(
                    signatureFallback.PublishedByName,
                    signatureFallback.PublishedOn,
                    dateFormat);
            }

            return null;
        }

        /// <summary>
        /// Appends the date in the configured format when one is present, e.g. name "B" with a
        /// SubmittedOn gives "B at &lt;date in DATE_FORMAT&gt;"; otherwise only the name is
        /// returned.
        /// </summary>
        private static string FormatFallbackCell(string name, DateTime? on, string dateFormat)
        {
            if (!on.HasValue)
                return name;
            return $"{name} at {on.Value.ToString(dateFormat)}";
        }
    }
}

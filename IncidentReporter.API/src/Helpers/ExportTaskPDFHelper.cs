/*
 * Builds a PDF report for one task. It turns the task's data into HTML fragments, matches each to
 * a named placeholder in an HTML template, and passes them to PdfDocumentGenerator together with
 * an external executable path. ExportTaskPDF reads its settings and picks an organisation-specific
 * template if one exists, otherwise a shared one. It then renders checklist rows, attachment links
 * and a history timeline, and writes the PDF to the path the caller gives. GenerateMediaLinks and
 * GenerateImageLinks turn URL lists into numbered links or thumbnails. ExportTaskPDFAsByteArray
 * picks a unique file under the exports folder, calls ExportTaskPDF, uploads the result and
 * returns its bytes.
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
    /// Stateless apart from static fields taken from app settings. They are set once when the type
    /// is first used, so later changes to the configuration do not reach them.
    /// </summary>
    public class ExportTaskPDFHelper
    {
        /// <summary>
        /// DateFormat formats every timestamp except the due date. DefaultNaValue is the fallback
        /// text for missing values and empty sections, and it is inserted without HTML encoding.
        /// </summary>
        private static readonly string DateFormat = ConfigurationManager.AppSettings["DATE_FORMAT"];
        private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"];
        /// <summary>
        /// Used only for DueDate, which prints as a day without a time, unlike the configurable
        /// DateFormat.
        /// </summary>
        private static readonly string DateOnlyFormat = "dd-MMM-yyyy";     // dd-MMM-yyyy

        /// <summary>
        /// The task must not be null because its fields are read throughout. The PDF is written to
        /// outputAbsoluteFilePath, and taskModuleCustomName fills the ModuleName placeholder.
        /// </summary>
        public static void ExportTaskPDF(TaskByIdDTO task, string organisationBannerRelativePath, string outputAbsoluteFilePath, string taskModuleCustomName)
        {
            var apiBaseFolderPath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var pdfExecutableFullPath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            // Plain concatenation rather than Path.Combine, so the separator must come from the
            // base folder setting or the executable setting.
            var serverPathExecutable = $"{apiBaseFolderPath}{pdfExecutableFullPath}";

            var pdfTemplatesRootFolder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
            // Only the file name of the configured template is kept; any folder part in the
            // setting is dropped.
            var pdfFilePath = Path.GetFileName(ConfigurationManager.AppSettings["EXPORT_TASK_PDF_TEMPLATE"]);
            // Organisation-specific location: base folder, templates root, organisation id,
            // template name.
            var serverPath = Path.Combine(apiBaseFolderPath, pdfTemplatesRootFolder, task.OrganisationId.ToString(), pdfFilePath);

            var templatesRootFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];

            // Falls back to the shared templates folder when the organisation has no copy of its
            // own. The fallback path is not checked before it is used.
            if (!File.Exists(serverPath))
            {
                serverPath = Path.Combine(apiBaseFolderPath, templatesRootFolder, pdfFilePath);
            }

            var productLogoPath = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
            var tasksPortalUrl = ConfigurationManager.AppSettings["TASKS_PORTAL_URL"];
            var productSupportEmail = ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"];
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            var TELMEVOBaseLink = ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"];

            // Deep link to the task, built from the organisation id and task id. It fills the
            // TaskPortalLink placeholder.
            var taskCopyLink = $"{TELMEVOBaseLink}/#/tasks/view/{task.OrganisationId}/{task.Id}";
            var checkList = string.Empty;
            var checkListHtml = new StringBuilder();
            // One table row per checklist item, sorted by DisplayOrder. The cell shows the text
            // answer if there is one. Otherwise it shows the option labels joined with ", "
            // (options "Yes" and "No" give "Yes, No"), or DefaultNaValue if there are neither.
            if (task.CheckListData != null && task.CheckListData.Any())
            {
                foreach (var ck in task.CheckListData.OrderBy(x => x.DisplayOrder))
                {
                    checkListHtml.Append("<tr>");
                    checkListHtml.Append($"<td class='key'>Checklist - {WebUtility.HtmlEncode(ck.Question)}</td>");
                    checkListHtml.Append("<td class='value'>");
                    if (!string.IsNullOrWhiteSpace(ck.Answer))
                    {
                        checkListHtml.Append(WebUtility.HtmlEncode(ck.Answer));
                    }
                    else if (ck.Options != null && ck.Options.Any())
                    {
                        checkListHtml.Append(WebUtility.HtmlEncode(string.Join(", ", ck.Options.Select(o => o.OptionLabel))));
                    }
                    else
                    {
                        checkListHtml.Append(DefaultNaValue);
                    }
                    checkListHtml.Append("</td></tr>");
                }
                // checkList stays empty when there are no items, and is later replaced by
                // DefaultNaValue.
                checkList = checkListHtml.ToString();
            }

            var assignedAudio = new List<string>();
            var assignedVideo = new List<string>();
            var assignedImage = new List<string>();
            var assignedFile = new List<string>();
            // Attachments are grouped by exact, case-sensitive type name, and other type names are
            // left out of these lists. Backslashes in the whole joined URL become forward slashes,
            // so the media URL plus "a\b.jpg" ends in "a/b.jpg".
            if (task.Attachments != null && task.Attachments.Any())
            {
                assignedAudio = task.Attachments.Where(a => a.AttachmentTypeName == "Audio").Select(a => $"{mediaServerUrl}{a.Path}".Replace(@"\", "/")).ToList();
                assignedVideo = task.Attachments.Where(a => a.AttachmentTypeName == "Video").Select(a => $"{mediaServerUrl}{a.Path}".Replace(@"\", "/")).ToList();
                assignedImage = task.Attachments.Where(a => a.AttachmentTypeName == "Image").Select(a => $"{mediaServerUrl}{a.Path}".Replace(@"\", "/")).ToList();
                assignedFile = task.Attachments.Where(a => a.AttachmentTypeName == "File").Select(a => $"{mediaServerUrl}{a.Path}".Replace(@"\", "/")).ToList();
            }

            // Each helper returns an empty string for an empty list, which the placeholder step
            // turns into DefaultNaValue.
            var audio = GenerateMediaLinks(assignedAudio, "Audio");
            var videos = GenerateMediaLinks(assignedVideo, "Video");
            var files = GenerateMediaLinks(assignedFile, "File");
            var images = GenerateImageLinks(assignedImage);

            var timelineTasks = new StringBuilder();
            // Timeline entries are listed newest first. The first entry goes straight into the
            // cell around the TaskHistory placeholder. Each later entry closes that row and opens
            // a new row with an empty key cell. This only works if the template places the
            // placeholder inside an open value cell.
            if (task.TaskHistory != null && task.TaskHistory.Any())
            {
                var first = true;
                foreach (var th in task.TaskHistory.OrderByDescending(h => h.CreatedOn))
                {
                    // The timestamp uses DateFormat, and it is HTML-encoded like the author and
                    // comment text.
                    var dateFormat = th.CreatedOn.ToString(DateFormat);
                    if (!first)
                    {
                        timelineTasks.Append("</td></tr><tr><td class='key'></td><td class='value'>");
                    }
                    first = false;
                    timelineTasks.Append("<div style='margin-bottom: 6px;'>");
                    timelineTasks.Append($"<p style='margin:0 0 4px 0;'><b>{WebUtility.HtmlEncode(dateFormat)}</b> - {WebUtility.HtmlEncode(th.ModifiedBy)}: {WebUtility.HtmlEncode(th.Comments)}</p>");
                    if (th.HistoryAttachments != null && th.HistoryAttachments.Any())
                    {
                        // The container sets font-size and line-height to zero so the inline
                        // thumbnails sit without gaps. This is why each link paragraph below sets
                        // font-size:20px and line-height:normal again.
                        timelineTasks.Append("<div style='width:100%;max-width:100%;overflow:hidden;margin:5px 0;font-size:0;line-height:0;'>");
                        foreach (var attachment in th.HistoryAttachments)
                        {
                            var fullUrl = WebUtility.HtmlEncode($"{mediaServerUrl}{attachment.Path}".Replace(@"\", "/"));
                            // Images become fixed 120x90 thumbnails. Any type other than Image,
                            // Audio or Video is labelled as a file attachment, so here, unlike in
                            // the task-level lists, unknown types still appear.
                            if (attachment.AttachmentTypeName == "Image")
                            {
                                timelineTasks.Append($"<span style='display:inline-block;width:120px;height:90px;max-width:120px;max-height:90px;overflow:hidden;margin:3px 5px 3px 0;vertical-align:top;text-align:center;line-height:90px;'><img src='{fullUrl}' alt='History Image' style='max-width:120px;max-height:90px;width:auto;height:auto;vertical-align:middle;'/></span>");
                            }
                            else if (attachment.AttachmentTypeName == "Audio")
                            {
                                timelineTasks.Append($"<p style='font-size:20px;line-height:normal;margin:4px 0;'><a href='{fullUrl}' target='_blank'>Audio Attachment</a></p>");
                            }
                            else if (attachment.AttachmentTypeName == "Video")
                            {
                                timelineTasks.Append($"<p style='font-size:20px;line-height:normal;margin:4px 0;'><a href='{fullUrl}' target='_blank'>Video Attachment</a></p>");
                            }
                            else
                            {
                                timelineTasks.Append($"<p style='font-size:20px;line-height:normal;margin:4px 0;'><a href='{fullUrl}' target='_blank'>File Attachment</a></p>");
                            }
                        }
                        timelineTasks.Append("</div>");
                    }
                    timelineTasks.Append("</div>");
                }
            }
            var taskHistory = timelineTasks.ToString();

            // Uses the banner image, linked to itself, when a banner path is given. Otherwise it
            // shows the organisation name as a heading.
            string bannerImageHtml = string.Empty;
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                var bannerFullUrl = WebUtility.HtmlEncode($"{mediaServerUrl}{organisationBannerRelativePath}");
                bannerImageHtml = $"<a href='{bannerFullUrl}' target='_blank'><img src='{bannerFullUrl}' alt='Org Banner'></a>";
            }
            else
            {
                bannerImageHtml = $"<h2>{WebUtility.HtmlEncode(task.OrganisationName)}</h2>";
            }

            // Each Placeholder string must match a placeholder name in the template for its
            // content to appear.
            var pdfMetaData = new List<ContentMetaData>
            {
                new ContentMetaData { Placeholder = "ModuleName", Content = WebUtility.HtmlEncode(taskModuleCustomName) },
                new ContentMetaData { Placeholder = "OrganisationBanner", Content = bannerImageHtml },
                new ContentMetaData { Placeholder = "TaskProductLogo", Content = productLogoPath }
            };
            // WebUtility.HtmlEncode returns null for null input, so ?? swaps in DefaultNaValue. An
            // empty string stays empty.
            pdfMetaData.Add(new ContentMetaData { Placeholder = "Organisation", Content = WebUtility.HtmlEncode(task.OrganisationName) ?? DefaultNaValue });
            // TaskUID has no fallback, so a null uid leaves the content null.
            pdfMetaData.Add(new ContentMetaData { Placeholder = "TaskUID", Content = WebUtility.HtmlEncode(task.TaskUid) });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "TaskDescription", Content = WebUtility.HtmlEncode(task.TaskDescription) ?? DefaultNaValue });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "TaskStatus", Content = WebUtility.HtmlEncode(task.TaskStatusName) ?? DefaultNaValue });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "Priority", Content = task.Priority.ToString() });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "Category", Content = WebUtility.HtmlEncode(task.CategoryName) ?? DefaultNaValue });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "Site", Content = WebUtility.HtmlEncode(task.SiteName) ?? DefaultNaValue });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "Company", Content = WebUtility.HtmlEncode(task.CompanyName) ?? DefaultNaValue });
            // A null assignee list gives DefaultNaValue. An empty list gives an empty string.
            pdfMetaData.Add(new ContentMetaData { Placeholder = "Assignees", Content = task.TaskAssignees != null ? WebUtility.HtmlEncode(string.Join(", ", task.TaskAssignees.Select(a => a.AssigneeName))) : DefaultNaValue });
            // A missing due date gives an empty string, while the other optional dates below fall
            // back to DefaultNaValue.
            pdfMetaData.Add(new ContentMetaData { Placeholder = "DueDate", Content = task.DueDate.HasValue ? task.DueDate.Value.ToString(DateOnlyFormat) : string.Empty });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "AssignedOn", Content = task.AssignedOn.HasValue ? task.AssignedOn.Value.ToString(DateFormat) : DefaultNaValue });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "ValidatedOn", Content = task.ValidatedOn.HasValue ? task.ValidatedOn.Value.ToString(DateFormat) : DefaultNaValue });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "ResolvedOn", Content = task.ResolvedOn.HasValue ? task.ResolvedOn.Value.ToString(DateFormat) : DefaultNaValue });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "ClosedOn", Content = task.ClosedOn.HasValue ? task.ClosedOn.Value.ToString(DateFormat) : DefaultNaValue });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "CreatedBy", Content = WebUtility.HtmlEncode(task.CreatedByName) ?? DefaultNaValue });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "CreatedOn", Content = task.CreatedOn.ToString(DateFormat) });
            // DateTime.MinValue is treated as "never modified" and renders as an empty string.
            pdfMetaData.Add(new ContentMetaData { Placeholder = "ModifiedOn", Content = task.ModifiedOn != DateTime.MinValue ? task.ModifiedOn.ToString(DateFormat) : string.Empty });
            // IsNullOrWhiteSpace catches the empty fragments built above, so sections with no
            // content show DefaultNaValue.
            pdfMetaData.Add(new ContentMetaData { Placeholder = "Checklist", Content = string.IsNullOrWhiteSpace(checkList) ? DefaultNaValue : checkList });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "TaskAudios", Content = string.IsNullOrWhiteSpace(audio) ? DefaultNaValue : audio });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "TaskVideos", Content = string.IsNullOrWhiteSpace(videos) ? DefaultNaValue : videos });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "TaskImages", Content = string.IsNullOrWhiteSpace(images) ? DefaultNaValue : images });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "TaskFiles", Content = string.IsNullOrWhiteSpace(files) ? DefaultNaValue : files });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "TaskHistory", Content = string.IsNullOrWhiteSpace(taskHistory) ? DefaultNaValue : taskHistory });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "OrganisationId", Content = task.OrganisationId.ToString() });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "TaskId", Content = task.Id.ToString() });
            // Missing settings fall back to DefaultNaValue. TaskProductLogo, added earlier, takes
            // the same setting with no fallback.
            pdfMetaData.Add(new ContentMetaData { Placeholder = "ProductSupportEmail", Content = productSupportEmail ?? DefaultNaValue });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "ProductLogo", Content = productLogoPath ?? DefaultNaValue });
            pdfMetaData.Add(new ContentMetaData { Placeholder = "TaskPortalLink", Content = taskCopyLink });

            // Runs the configured executable on the chosen template with all placeholder values
            // and writes the PDF to outputAbsoluteFilePath.
            PdfDocumentGenerator.GeneratePdfByTemplate(serverPathExecutable, serverPath, pdfMetaData, outputAbsoluteFilePath);
        }

        /// <summary>
        /// Returns the links joined with no separator, labelled by type and numbered from 1, so two
        /// videos give "Video 1" and "Video 2". All media types share one CSS class.
        /// </summary>
        private static string GenerateMediaLinks(List<string> mediaUrls, string type)
        {
            if (mediaUrls == null || !mediaUrls.Any())
            {
                return string.Empty;
            }

            var links = new StringBuilder();
            var counter = 1;
            foreach (var url in mediaUrls)
            {
                var encodedUrl = WebUtility.HtmlEncode(url);
                links.Append($"<a href='{encodedUrl}' class='incident-audio-video-file' target='_blank'>{type} {counter++}</a>");
            }
            return links.ToString();
        }

        /// <summary>
        /// Each image is a thumbnail wrapped in a link to the same URL. The alt text is numbered
        /// from 1 in list order.
        /// </summary>
        private static string GenerateImageLinks(List<string> imageUrls)
        {
            if (imageUrls == null || !imageUrls.Any())
            {
                return string.Empty;
            }

            var links = new StringBuilder();
            var counter = 1;
            foreach (var url in imageUrls)
            {
                var encodedUrl = WebUtility.HtmlEncode(url);
                links.Append($"<a href='{encodedUrl}' target='_blank'><img src='{encodedUrl}' alt='Image {counter++}' class='incident-img'></a>");
            }
            return links.ToString();
        }

        /// <summary>
        /// Output name is the module name, task uid and a new GUID, for example
        /// "Tasks_T12_&lt;guid&gt;.pdf", so repeated exports of the same task get distinct files.
        /// </summary>
        public static byte[] ExportTaskPDFAsByteArray(TaskByIdDTO task, string organisationBannerRelativePath, string taskModuleCustomName)
        {
            var apiBaseFolderPath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            // relativePath serves both as the location under the base folder and as the second
            // argument to the upload.
            var relativePath = Path.Combine(ConfigurationManager.AppSettings["EXPORTS_FOLDER"], $"{taskModuleCustomName}_{task.TaskUid}_{Guid.NewGuid()}.pdf");
            var pdfOutputFilePath = Path.Combine(apiBaseFolderPath, relativePath);

            ExportTaskPDF(task, organisationBannerRelativePath, pdfOutputFilePath, taskModuleCustomName);

            AttachmentsHelper.UploadFileToS3(pdfOutputFilePath, relativePath);
            // The bytes are read from the local file after the upload call returns.
            return File.ReadAllBytes(pdfOutputFilePath);
        }
    }
}

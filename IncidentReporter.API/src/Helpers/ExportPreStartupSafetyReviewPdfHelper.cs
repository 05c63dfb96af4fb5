/*
 * Builds the pre-startup safety review PDF. It reads folders, URLs and texts from app settings and
 * picks an organisation-specific HTML template, falling back to the root template. HTML fragments
 * are built for the checklist, attachments, associated MoC, action tracker tasks and history.
 * These fragments and the header values go as placeholder content to PdfDocumentGenerator, which
 * writes the file at the given path. Each fragment builder returns an empty string when it has no
 * data, so its template slot stays blank. Scalar values are encoded here, and fragments encode
 * cell by cell and are inserted raw.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    public static class ExportPreStartupSafetyReviewPdfHelper
    {
        /// <summary>
        /// Writes to outputAbsoluteFilePath and returns nothing; associatedMoc may be null (MocUID
        /// becomes "N/A" and the MoC section is empty), and the task and history lists may be null
        /// or empty.
        /// </summary>
        public static void ExportPssrPdf(
            PreStartupSafetyReviewResponseDto pssr,
            MocDBO associatedMoc,
            List<AssociatedPssrTasksDTO> associatedTasks,
            List<PssrHistoryDBO> pssrHistory,
            string organisationBannerRelativePath,
            string outputAbsoluteFilePath)
        {
            var apiBaseDir = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            
            var templateFolder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
            var templateFileName = "ExportPreStartupSafetyReviewPDFTemplate.html";
            // The lookup order is API base folder, templates folder, organisation id, file name;
            // organisation 12 first tries
            // "<templates>/12/ExportPreStartupSafetyReviewPDFTemplate.html".
            var templateFilePath = Path.Combine(apiBaseDir, templateFolder, pssr.OrganisationId.ToString(), templateFileName);

            // Fall back to root if org-specific template doesn't exist
            if (!File.Exists(templateFilePath))
                templateFilePath = Path.Combine(apiBaseDir, templateFolder, templateFileName);

            // The executable setting is resolved relative to the API base folder, like the
            // template.
            var executableFilePath = Path.Combine(apiBaseDir, ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"]);
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            var productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
            var telmevoBaseUrl = ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"];
            var productSupportEmail = ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"];

            // Generate dynamic HTML
            var htmlChecklist = GenerateChecklistHtml(pssr.Checks, pssr.UserIdNameMap);
            // Attachments come from the same Checks token as the checklist, from each section's
            // SectionFiles.
            var htmlAttachments = GenerateAttachmentsHtml(pssr.Checks);
            var htmlMoc = GenerateAssociatedMocHtml(associatedMoc);
            var htmlActionTracker = GenerateActionTrackerHtml(associatedTasks);
            // History attachment links join this media URL directly to each stored path.
            var htmlHistory = GenerateHistoryHtml(pssrHistory, mediaServerUrl);

            // Build the dynamic HTML for the banner section
            string bannerHtmlContent;
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                // Leading slashes and backslashes are trimmed so exactly one "/" joins the parts:
                // "/banners/a.png" gives "<media>/banners/a.png".
                var fullBannerUrl = $"{mediaServerUrl}/{organisationBannerRelativePath.TrimStart('\\', '/')}";
                bannerHtmlContent = $"<img src='{System.Web.HttpUtility.HtmlEncode(fullBannerUrl)}' alt='Organisation Banner'>";
            }
            else
            {
                // Without a banner path the heading shows the numeric organisation id, which needs
                // no encoding.
                bannerHtmlContent = $"<h2>{pssr.OrganisationId}</h2>";
            }

            // Each Placeholder must match a token in the template; the product logo, portal link
            // and support email from settings are inserted without encoding, and Approvers is
            // always "N/A".
            var contentMetaDataList = new List<ContentMetaData>
            {
                new ContentMetaData { Placeholder = "OrganisationBanner", Content = bannerHtmlContent },
                new ContentMetaData { Placeholder = "PssrProductLogo", Content = productLogo },
                
                new ContentMetaData { Placeholder = "PssrUID", Content = System.Web.HttpUtility.HtmlEncode(pssr.Uid ?? "N/A") },
                new ContentMetaData { Placeholder = "Status", Content = System.Web.HttpUtility.HtmlEncode(pssr.PssrState ?? "N/A") },
                new ContentMetaData { Placeholder = "Site", Content = System.Web.HttpUtility.HtmlEncode(pssr.SiteName ?? "N/A") },
                new ContentMetaData { Placeholder = "InitiatedBy", Content = System.Web.HttpUtility.HtmlEncode(pssr.CreatedByName ?? "N/A") },
                new ContentMetaData { Placeholder = "Location", Content = System.Web.HttpUtility.HtmlEncode(pssr.Location ?? "N/A") },
                new ContentMetaData { Placeholder = "Department", Content = System.Web.HttpUtility.HtmlEncode(pssr.DepartmentName ?? "N/A") },
                new ContentMetaData { Placeholder = "MocUID", Content = System.Web.HttpUtility.HtmlEncode(associatedMoc?.Uid ?? "N/A") },
                new ContentMetaData { Placeholder = "Approvers", Content = "N/A" },
                
                // Dates
                new ContentMetaData { Placeholder = "CreatedOn", Content = pssr.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt") },
                new ContentMetaData { Placeholder = "ModifiedOn", Content = pssr.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt") },

                // Content Sections
                new ContentMetaData { Placeholder = "PssrChecklistSection", Content = htmlChecklist },
                new ContentMetaData { Placeholder = "AttachmentsSection", Content = htmlAttachments },
                new ContentMetaData { Placeholder = "AssociatedMocSection", Content = htmlMoc },
                new ContentMetaData { Placeholder = "AssociatedActionTrackerSection", Content = htmlActionTracker },
                new ContentMetaData { Placeholder = "PssrHistorySection", Content = htmlHistory },
                
                // Footer Links
                new ContentMetaData { Placeholder = "PssrPortalUrl", Content = telmevoBaseUrl },
                new ContentMetaData { Placeholder = "OrganisationId", Content = pssr.OrganisationId.ToString() },
                new ContentMetaData { Placeholder = "PssrId", Content = pssr.Id.ToString() },
                
                // Footer Support
                new ContentMetaData { Placeholder = "ProductSupportEmail", Content = productSupportEmail }
            };

            // The generator receives the executable, the chosen template, the placeholder list and
            // the output path, and writes the PDF there.
            PdfDocumentGenerator.GeneratePdfByTemplate(executableFilePath, templateFilePath, contentMetaDataList, outputAbsoluteFilePath);
        }

        // --- HTML BUILDER HELPERS ---

        private static string GenerateChecklistHtml(Newtonsoft.Json.Linq.JToken checksToken, System.Collections.Generic.Dictionary<int, string> userIdNameMap = null)
        {
            // The token must be an object with a "Sections" array whose items carry "Checks"
            // arrays; anything else yields no checklist.
            if (checksToken == null) return string.Empty;

            var sectionsArray = checksToken["Sections"] as Newtonsoft.Json.Linq.JArray;
            if (sectionsArray == null || !sectionsArray.Any()) return string.Empty;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The counter runs across all sections, so sections with 3 and 2 checks number their
            // rows 1 to 5.
            int serialNo = 1;

            // The heading and header row are written before the loop, so sections that all lack
            // checks still produce a header-only table.
            sb.Append("<h4 style='text-align:center;margin:20px 0 10px 0;text-decoration:underline;font-weight:bold;'>PSSR Checklist</h4>");
            sb.Append("<table class='horizontal-table'><tr><th>S.No</th><th>Check</th><th>Response</th><th>Remarks</th></tr>");

            foreach (var section in sectionsArray)
            {
                var checksArray = section["Checks"] as Newtonsoft.Json.Linq.JArray;
                if (checksArray != null && checksArray.Any())
                {
                    foreach (var check in checksArray)
                    {
                        // Fall back to "Label" if "Check" is missing
                        string checkLabel = check["Check"]?.ToString() ?? check["Label"]?.ToString() ?? "N/A";
                        string checkType = check["Type"]?.ToString() ?? string.Empty;
                        var valueToken = check["Value"];

                        // Resolution depends on the check's type; see ResolveCheckValue.
                        string checkValue = ResolveCheckValue(checkType, valueToken, userIdNameMap);

                        string remarks = check["Remarks"]?.ToString();
                        // Blank or whitespace remarks become "N/A" so the cell is never empty.
                        if (string.IsNullOrWhiteSpace(remarks)) remarks = "N/A";

                        // All three text cells are encoded; the serial number is an int and needs
                        // no encoding.
                        sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>",
                            serialNo++,
                            System.Web.HttpUtility.HtmlEncode(checkLabel),
                            System.Web.HttpUtility.HtmlEncode(checkValue),
                            System.Web.HttpUtility.HtmlEncode(remarks));
                    }
                }
            }
            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Lists files from every section in one table; a file without FileName shows "Attachment"
        /// and one without FileUrl links to "#".
        /// </summary>
        private static string GenerateAttachmentsHtml(Newtonsoft.Json.Linq.JToken checksToken)
        {
            if (checksToken == null) return string.Empty;

            var sectionsArray = checksToken["Sections"] as Newtonsoft.Json.Linq.JArray;
            if (sectionsArray == null || !sectionsArray.Any()) return string.Empty;

            // Flatten all SectionFiles arrays into a single list
            var allFiles = sectionsArray
                .Where(x => x["SectionFiles"] != null)
                .SelectMany(x => x["SectionFiles"])
                .ToList();

            // When sections exist but none has files, no heading or table is emitted.
            if (!allFiles.Any()) return string.Empty;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("<h4 style='text-align:center;margin:20px 0 10px 0;text-decoration:underline;font-weight:bold;'>Attachments</h4>");
            sb.Append("<table class='horizontal-table'><tr><th>File Name</th><th>File URL</th></tr>");

            foreach (var file in allFiles)
            {
                var fileName = file["FileName"]?.ToString() ?? "Attachment";
                // FileUrl is used as stored, with no media server prefix, and appears as both the
                // href and the link text.
                var fileUrl = file["FileUrl"]?.ToString() ?? "#";

                sb.AppendFormat("<tr><td>{0}</td><td><a href='{1}' target='_blank'>{2}</a></td></tr>",
                    System.Web.HttpUtility.HtmlEncode(fileName),
                    System.Web.HttpUtility.HtmlEncode(fileUrl),
                    System.Web.HttpUtility.HtmlEncode(fileUrl));
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        // Resolves a check's value to its display text
        private static string ResolveCheckValue(string checkType, Newtonsoft.Json.Linq.JToken valueToken, System.Collections.Generic.Dictionary<int, string> userIdNameMap = null)
        {
            // A missing Value and a JSON null both show as "N/A".
            if (valueToken == null || valueToken.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                return "N/A";

            // The type is normalised and lowercased, so the "checkbox" test ignores case.
            var normalizedType = CheckValueProcessor.NormalizeCheckType(checkType).ToLowerInvariant();
            var rawValue = valueToken.ToString();

            // bool.TryParse accepts "True" or "false" in any case; a checkbox value that does not
            // parse falls through to the general resolver below.
            if (normalizedType == "checkbox" && bool.TryParse(rawValue, out bool isChecked))
            {
                return isChecked ? "Yes" : "No";
            }

            // All other types (Date, Number, User, etc.)
            var resolvedValue = CheckValueProcessor.ResolveCheckValueByType(
                checkType,
                rawValue,
                null,
                null,
                true,
                userIdNameMap);

            // When the resolver returns blank, the raw token text is shown instead.
            return !string.IsNullOrWhiteSpace(resolvedValue) ? resolvedValue : rawValue;
        }

        private static string GenerateAssociatedMocHtml(MocDBO moc)
        {
            // A null MoC yields no section, matching the "N/A" MocUID above.
            if (moc == null) return string.Empty;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("<h4 style='text-align:center;margin:20px 0 10px 0;text-decoration:underline;font-weight:bold;'>Associated MoC details</h4>");
            sb.Append("<table class='horizontal-table'>");

            sb.Append("<tr><th>Site</th><th>Department</th><th>MoC Type</th><th>MoC Short Description</th><th>Initiated By</th><th>Created On</th><th>Location / Line</th></tr>");

            // One row of encoded fields with "N/A" for nulls; a default CreatedOn is shown as
            // "N/A" rather than as a minimum date.
            sb.Append($"<tr><td>{System.Web.HttpUtility.HtmlEncode(moc.SiteName ?? "N/A")}</td>" +
                      $"<td>{System.Web.HttpUtility.HtmlEncode(moc.DepartmentName ?? "N/A")}</td>" +
                      $"<td>{System.Web.HttpUtility.HtmlEncode(moc.CategoryName ?? "N/A")}</td>" +
                      $"<td>{System.Web.HttpUtility.HtmlEncode(moc.Description ?? "N/A")}</td>" +
                      $"<td>{System.Web.HttpUtility.HtmlEncode(moc.InitiatedByName ?? "N/A")}</td>" +
                      $"<td>{(moc.CreatedOn != default(DateTime) ? moc.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt") : "N/A")}</td>" +
                      $"<td>{System.Web.HttpUtility.HtmlEncode(moc.Location ?? "N/A")}</td></tr>");

            sb.Append("</table>");
            return sb.ToString();
        }

        private static string GenerateActionTrackerHtml(List<AssociatedPssrTasksDTO> tasks)
        {
            // A null or empty task list yields no section.
            if (tasks == null || !tasks.Any()) return string.Empty;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("<h4 style='text-align:center;margin:20px 0 10px 0;text-decoration:underline;font-weight:bold;'>Associated action tracker</h4>");
            sb.Append("<table class='horizontal-table'><tr><th>Action Tracker UID</th><th>Created On</th><th>Site</th><th>Category</th><th>Priority</th><th>Due Date</th><th>Assigned To</th><th>Status</th></tr>");

            foreach (var t in tasks)
            {
                // Assignee names are joined with ", " and encoded together below.
                var assignees = (t.AssigneeNames != null && t.AssigneeNames.Any())
                    ? string.Join(", ", t.AssigneeNames)
                    : "N/A";

                // Created and due dates use date-only format items, and Priority is converted to
                // text before encoding.
                sb.AppendFormat("<tr><td>{0}</td><td>{1:dd-MMM-yyyy}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5:dd-MMM-yyyy}</td><td>{6}</td><td>{7}</td></tr>",
                    System.Web.HttpUtility.HtmlEncode(t.TaskUid ?? "N/A"),
                    t.CreatedOn,
                    System.Web.HttpUtility.HtmlEncode(t.SiteName ?? "N/A"),
                    System.Web.HttpUtility.HtmlEncode(t.CategoryName ?? "N/A"),
                    System.Web.HttpUtility.HtmlEncode(t.Priority.ToString()),
                    t.DueDate,
                    System.Web.HttpUtility.HtmlEncode(assignees),
                    System.Web.HttpUtility.HtmlEncode(t.TaskStatusName ?? "N/A"));
            }
            sb.Append("</table>");
            return sb.ToString();
        }

        private static string GenerateHistoryHtml(List<PssrHistoryDBO> historyList, string mediaUrl)
        {
            // A null or empty history list yields no section.
            if (historyList == null || !historyList.Any()) return string.Empty;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<h4 style='text-align:center;margin:20px 0 10px 0;text-decoration:underline;font-weight:bold;'>PSSR History</h4>");
            sb.Append("<table class='report-table'><tr><th>Created On</th><th>Created By</th><th>Comment</th><th>Attachments</th></tr>");

            foreach (var history in historyList)
            {
                // The row is opened with the attachments cell left open so the links below go
                // inside it.
                sb.AppendFormat("<tr><td>{0:dd-MMM-yyyy hh:mm tt}</td><td>{1}</td><td>{2}</td><td>",
                    history.CreatedOn,
                    System.Web.HttpUtility.HtmlEncode(history.CommentedByName ?? "N/A"),
                    System.Web.HttpUtility.HtmlEncode(history.Comment ?? "N/A"));

                if (history.Attachments != null && history.Attachments.Any())
                {
                    int attIndex = 1;
                    foreach (var att in history.Attachments)
                    {
                        // The media URL and stored path are joined directly and backslashes become
                        // slashes; links are labelled "Image 1", "Image 2" and so on, restarting
                        // for each history entry.
                        var fullPath = $"{mediaUrl}{att.FilePath}".Replace("\\", "/");
                        sb.AppendFormat("<a href='{0}' target='_blank'>Image {1}</a><br/>", System.Web.HttpUtility.HtmlEncode(fullPath), attIndex++);
                    }
                }
                // The cell and row are always closed, so entries without attachments get an empty
                // cell.
                sb.Append("</td></tr>");
            }
            sb.Append("</table>");
            return sb.ToString();
        }
    }
}

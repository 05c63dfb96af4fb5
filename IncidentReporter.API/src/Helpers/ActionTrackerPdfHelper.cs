/*
 * Fills a PDF template with an action tracker's details and writes the result to a file.
 * ExportActionTrackerPdfAsync resolves the tool path and the template path from app settings. It
 * turns the tracker's ConfigChecks JSON sections into HTML through RenderSectionTable (table
 * sections) or FormatSectionContent (check grids, signature tables, section files). The attachment
 * and transition-history builders add further HTML row fragments. Each builder returns a string
 * and falls back to the configured N/A text or an empty string when its input is missing or cannot
 * be parsed. All values are collected as placeholder/content pairs and passed to
 * PdfDocumentGenerator on a thread-pool task.
 */
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums;
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Stateless static helper; the only shared state is the set of settings read from the
    /// application configuration.
    /// </summary>
    public class ActionTrackerPdfHelper
    {
        /// <summary>
        /// Read once when the type is first initialised and used as the fallback text by every
        /// builder below; it becomes "N/A" when the setting is absent.
        /// </summary>
        private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"] ?? "N/A";
        public const string ReportTypeUnsafeCondition = "UnsafeCondition";
        public const string ReportTypeUnsafeAct = "UnsafeAct";
        /// <summary>
        /// Section names whose centred heading is suppressed. The set compares case-insensitively,
        /// so "location" matches "Location". The section's content is still rendered; only the
        /// heading line is dropped.
        /// </summary>
        public static readonly HashSet<string> OrgSkipSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Contractor", "Doc. No.", "Driver Name", "Date", "Name of Contractor", "Responsible for checks", "Date of first deployment", "Machine Serial No", "Site EHS Risk Evaluation by", "Date of Site EHS Risk Evaluation", "Date during Site EHS Risk Evaluation", "Checked by during Site EHS Risk Evaluation", "InspectedBy", "Type Of Tool", "Location", "Name", "Tag No", "Frequency", "Name of Contract Agency", "Work Area", "Date of Inspection", "Time of Inspection", "TAG NO/DB NO", "Time", "Floor" };

        /// <summary>
        /// Precondition: actionTracker.Details must be non-null, because it is dereferenced
        /// throughout. The returned task completes once the generator has written
        /// outputAbsoluteFilePath, and exceptions from generation surface through the await.
        /// </summary>
        public static async Task ExportActionTrackerPdfAsync(
            ActionTrackerExportDbo actionTracker,
            string organisationBannerRelativePath,
            string organisationName,
            string outputAbsoluteFilePath,
            string timeZone)
        {
            // Path.Combine drops baseAPIPath if the relative setting is itself rooted, so an
            // absolute EXPORT_PDF_EXECUTABLE_FILEPATH is used unchanged.
            string baseAPIPath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var relativePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            var executableToolsAbsolutePath = Path.Combine(baseAPIPath, relativePath);

            // Template: <templates root>\<orgId>\Action Trackers\<template file>
            var templatesRootFolderPath = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
            var actionTrackerTemplateFileName = ConfigurationManager.AppSettings["EXPORT_ACTION_TRACKER_PDF_TEMPLATE"];
            var inputTemplateAbsolutePath = Path.Combine(baseAPIPath, templatesRootFolderPath, actionTracker.Details.OrganisationId.ToString(), "Action Trackers", actionTrackerTemplateFileName);
            var templatesFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];

            // Each existence check replaces the path only when the current candidate is missing,
            // so the first existing candidate wins.
            if (!File.Exists(inputTemplateAbsolutePath))
            {
                inputTemplateAbsolutePath = Path.Combine(baseAPIPath, templatesRootFolderPath, actionTracker.Details.OrganisationId.ToString(), "Action Trackers", actionTrackerTemplateFileName);
            }
            // The second fallback drops the "Action Trackers" subfolder and looks directly under
            // the organisation's folder.
            if (!File.Exists(inputTemplateAbsolutePath))
            {
                // Fallback to the organisation's template folder
                inputTemplateAbsolutePath = Path.Combine(baseAPIPath, templatesRootFolderPath, actionTracker.Details.OrganisationId.ToString(), actionTrackerTemplateFileName);
            }
            // The last candidate is assigned without an existence check, so the generator receives
            // the shared-folder path even when that file is also absent.
            if (!File.Exists(inputTemplateAbsolutePath))
            {
                // If org-specific action tracker template not found, fallback to default root folder template
                inputTemplateAbsolutePath = Path.Combine(baseAPIPath, templatesFolder, actionTrackerTemplateFileName);
            }

            var productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            var organisationBannerPath = string.Empty;

            // A blank or whitespace relative path counts as "no banner", and the organisation name
            // is shown as a heading instead.
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                // Plain concatenation with no separator added, so the media server setting must
                // end with a slash or the relative path must start with one.
                var absoluteBannerUrl = string.Format("{0}{1}", mediaServerUrl, organisationBannerRelativePath);
                organisationBannerPath = "<a href='" + absoluteBannerUrl + "' target='_blank'><img src='" + absoluteBannerUrl + "' alt='Organisation Banner'></a>";
            }
            else
            {
                organisationBannerPath = string.Format("<h2>{0}</h2>", organisationName);
            }

            // --- Dynamic Sections Builder ---
            var dynamicSections = new StringBuilder();
            // Stays null when ConfigChecks is blank or fails to parse. In that case sectionsArray
            // is null and the PDF is produced with an empty DynamicSections placeholder.
            JObject configChecksJson = null;
            if (!string.IsNullOrWhiteSpace(actionTracker.Details.ConfigChecks))
            {
                // A parse failure is only written to the console; the export continues without
                // dynamic sections.
                try { configChecksJson = JObject.Parse(actionTracker.Details.ConfigChecks); }
                catch (Exception ex) { Console.WriteLine(string.Format("ConfigChecksJson parsing failed: {0}", ex.Message)); }
            }

            // The null-conditional indexer yields null both when parsing failed and when the JSON
            // has no "Sections" property.
            var sectionsArray = configChecksJson?["Sections"];
            if (sectionsArray != null && sectionsArray.HasValues)
            {
                foreach (var section in sectionsArray)
                {
                    // The name is trimmed before the skip-set lookup, so " Date " is treated like
                    // "Date".
                    var sectionName = (section["SectionName"])?.ToString()?.Trim() ?? string.Empty;
                    // A missing IsSectionTable property means the section is not a table.
                    var isTableSection = section["IsSectionTable"]?.Value<bool>() ?? false;

                    string sectionContent = string.Empty;

                    // Both the flag and a TableConfig are needed; a flagged section without
                    // TableConfig falls through to the check-grid renderer.
                    if (isTableSection && section["TableConfig"] != null)
                    {
                        sectionContent = RenderSectionTable(section);
                    }

                    else
                    {
                        sectionContent = FormatSectionContent(section, timeZone);
                    }

                    // Sections that render to nothing are omitted entirely, heading included. This
                    // happens, for example, when RenderSectionTable finds no columns or fails.
                    if (!string.IsNullOrWhiteSpace(sectionContent))
                    {
                        dynamicSections.Append("<div class='section'>");
                        // The heading is HTML-encoded and printed only for a non-empty name
                        // outside OrgSkipSections.
                        if (!string.IsNullOrWhiteSpace(sectionName) && !OrgSkipSections.Contains(sectionName))
                        {
                            dynamicSections.AppendFormat("<div style='width:100%; text-align:center; font-weight:bold; margin:10px 0;'>{0}</div>", HttpUtility.HtmlEncode(sectionName));
                        }
                        dynamicSections.Append(sectionContent);
                        dynamicSections.Append("</div>");
                    }
                }
            }

            // Placeholder names must match the tokens in the template. CreatedOn and ModifiedOn
            // are converted to the caller's time zone and formatted with the DATE_FORMAT setting.
            // DueDate uses a fixed dd-MMM-yyyy format and treats both null and DateTime.MinValue
            // as "no due date". A null Uid or Priority leaves that placeholder's content null
            // rather than N/A.
            var contentList = new List<ContentMetaData>
            {
                new ContentMetaData() { Placeholder = "ActionTrackerUid", Content = actionTracker.Details.Uid?.ToString() },
                new ContentMetaData() { Placeholder = "SiteName", Content = actionTracker.Details.SiteName ?? DefaultNaValue },
                new ContentMetaData() { Placeholder = "ReportedBy", Content = actionTracker.Details.RaisedByName ?? DefaultNaValue },
                new ContentMetaData() { Placeholder = "Category", Content = actionTracker.Details.Category ?? DefaultNaValue },
                new ContentMetaData() { Placeholder = "AssignedToUsers", Content = actionTracker.Details.AssignedToUsers ?? DefaultNaValue },
                new ContentMetaData() { Placeholder = "ActionTrackerStatus", Content = actionTracker.Details.StatusName ?? DefaultNaValue },
                new ContentMetaData() { Placeholder = "CreatedOn", Content = TimeConverter.LocalTime(actionTracker.Details.CreatedOn, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]) },
                new ContentMetaData() { Placeholder = "ModifiedOn", Content = TimeConverter.LocalTime(actionTracker.Details.ModifiedOn, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]) },
                new ContentMetaData() { Placeholder = "DueDate", Content = (actionTracker.Details.DueDate.HasValue && actionTracker.Details.DueDate != DateTime.MinValue)
                    ? TimeConverter.LocalTime(actionTracker.Details.DueDate.Value, timeZone).ToString("dd-MMM-yyyy")
                    : DefaultNaValue },
                new ContentMetaData() { Placeholder = "OrganisationBanner", Content = organisationBannerPath ?? "" },
                new ContentMetaData() { Placeholder = "ProductLogo", Content = productLogo ?? "" },
                new ContentMetaData() { Placeholder = "DynamicSections", Content = dynamicSections.ToString() },
                new ContentMetaData() { Placeholder = "Priority", Content = actionTracker.Details.Priority?.ToString() },
                new ContentMetaData() { Placeholder = "AssignedToUsers", Content = actionTracker.Details.AssignedToUsers?.ToString() },
                new ContentMetaData() { Placeholder = "AssociatedAttachments", Content = BuildAssociatedAttachmentsHtml(actionTracker.Details.Attachments, mediaServerUrl) },
                new ContentMetaData() { Placeholder = "ActionTrackerHistory", Content = BuildTransitionHistoryHtml(actionTracker.TransitionHistoryJson, timeZone) }
            };

            // The generator call is synchronous, so Task.Run keeps it off the calling thread.
            await Task.Run(() =>
            {
                PdfDocumentGenerator.GeneratePdfByTemplate(executableToolsAbsolutePath, inputTemplateAbsolutePath, contentList, outputAbsoluteFilePath);
            });
        }

        /// <summary>
        /// Returns only &lt;tr&gt; rows with no enclosing table, so the template must supply the
        /// table element. A null or empty list yields a single N/A row.
        /// </summary>
        private static string BuildAssociatedAttachmentsHtml(List<ActionTrackerAttachmentDbo> attachments, string mediaServerUrl)
        {
            if (attachments == null || !attachments.Any())
            {
                return string.Format("<tr><td>{0}</td></tr>", DefaultNaValue);
            }

            var output = new StringBuilder();
            foreach (var attachment in attachments)
            {
                // Null entries and entries without a path produce no row.
                if (attachment == null || string.IsNullOrWhiteSpace(attachment.Path))
                {
                    continue;
                }

                // The URL is built first and then attribute-encoded so it can be placed inside
                // single-quoted href and src values.
                var fileUrl = HttpUtility.HtmlAttributeEncode(BuildMediaUrl(mediaServerUrl, attachment.Path));
                // Display name order: the stored FileName, then the last segment of the path, then
                // the literal "Attachment".
                var fileName = !string.IsNullOrWhiteSpace(attachment.FileName)
                    ? attachment.FileName
                    : Path.GetFileName(attachment.Path);
                var safeFileName = HttpUtility.HtmlEncode(string.IsNullOrWhiteSpace(fileName) ? "Attachment" : fileName);

                output.Append("<tr><td>");
                // The type is compared by enum name, ignoring case; images render inline as
                // clickable thumbnails and every other type renders as a text link.
                if (string.Equals(attachment.AttachmentTypeName, AttachmentTypeDBO.Image.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    output.AppendFormat("<a href='{0}' target='_blank'><img src='{0}' alt='{1}' class='associated-attachment-img'></a>", fileUrl, safeFileName);
                }
                else
                {
                    output.AppendFormat("<a href='{0}' target='_blank' class='associated-attachment-link'>{1}</a>", fileUrl, safeFileName);
                }
                output.Append("</td></tr>");
            }

            // Covers a non-empty list in which every entry was skipped, so the caller still
            // receives one N/A row.
            if (output.Length == 0)
            {
                return string.Format("<tr><td>{0}</td></tr>", DefaultNaValue);
            }

            return output.ToString();
        }

        /// <summary>
        /// Absolute http or https paths are returned as given; anything else is appended to the
        /// media server URL. In both cases backslashes become forward slashes, so a base ending in
        /// "/" plus "docs\a.pdf" gives the base followed by "docs/a.pdf". A null argument is
        /// treated as empty.
        /// </summary>
        private static string BuildMediaUrl(string mediaServerUrl, string relativePath)
        {
            var normalizedMediaServerUrl = mediaServerUrl ?? string.Empty;
            var normalizedRelativePath = relativePath ?? string.Empty;

            if (normalizedRelativePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || normalizedRelativePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedRelativePath.Replace("\\", "/");
            }

            return string.Format("{0}{1}", normalizedMediaServerUrl, normalizedRelativePath).Replace("\\", "/");
        }

        // Helper for formatting section content
        private const int DefaultColumns = 1;
        /// <summary>
        /// Upper bound on cells per table row in the check grid.
        /// </summary>
        private const int MaxColumnsPerRow = 4;

        /// <summary>
        /// Renders one section's checks as a grid of label/value cells, followed by a table of the
        /// section's files. userIdNameMap is passed straight to CheckValueProcessor; the call in
        /// this class omits it, so it is null there.
        /// </summary>
        private static string FormatSectionContent(JToken section, string timeZone, Dictionary<int, string> userIdNameMap = null)
        {
            var content = new StringBuilder();
            var checksList = new List<JToken>();
            var checks = section["Checks"] as JArray;

            // If all checks are signature/signature with approval type, render as signature table
            if (checks != null && checks.Count > 0 && checks.All(c => string.Equals(c["Type"]?.ToString(), "signature", StringComparison.OrdinalIgnoreCase)
                || string.Equals(c["Type"]?.ToString(), "signature with approval", StringComparison.OrdinalIgnoreCase)))
            {
                // Only reached when every check is a signature type, so the whole section becomes
                // the Inspection Team table and the grid below is skipped.
                foreach (var c in checks)
                {
                    checksList.Add(c);
                }
                return BuildSignatureTableHtml(checksList, timeZone);
            }

            // Standard table rendering
            int checkCount = checks?.Count() ?? 0;
            // Columns are the check count capped at four, with a minimum of one. For example, 0
            // checks give 1 column, 2 give 2, 3 give 3, and 7 give 4. With 4 columns each cell is
            // 25% wide.
            int columnsPerRow = Math.Max(DefaultColumns, checkCount > 3 ? MaxColumnsPerRow : checkCount);
            double cellWidthPercent = 100.0 / columnsPerRow;

            content.Append("<table class='section-table'>");
            if (checks != null)
            {
                // A row opens when i is a multiple of columnsPerRow. Six checks in 4 columns give
                // one row for i = 0 to 3 and a second row for i = 4 and 5.
                for (int i = 0; i < checkCount; i++)
                {
                    if (i % columnsPerRow == 0)
                    {
                        content.Append("<tr>");
                    }
                    var check = checks[i];
                    var type = check["Type"]?.ToString();
                    var checkLabel = HttpUtility.HtmlEncode(check["Check"]?.ToString() ?? "Unnamed Check");
                    var value = check["Value"]?.ToString();

                    content.Append(string.Format("<td style='width: {0}%;'>", cellWidthPercent));
                    if (string.Equals(type, "checkbox", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the exact string "1" ticks the box; any other value, including
                        // "true", renders it unticked.
                        bool isChecked = value == "1";
                        content.Append(string.Format("{0} <input type='checkbox' {1} disabled>", checkLabel, isChecked ? "checked='checked'" : ""));
                    }
                    else if (string.Equals(type, "signature", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(type, "signature with approval", StringComparison.OrdinalIgnoreCase))
                    {
                        // The signature counts as signed only when both name and timestamp are
                        // present. The timestamp is shown as stored, without time-zone conversion.
                        var signedUserName = check["SignatureConfiguration"]?["SignedUserName"]?.ToString();
                        var signedDateAndTime = check["SignatureConfiguration"]?["SignedDateAndTime"]?.ToString();
                        var signatureValue = !string.IsNullOrWhiteSpace(signedUserName) && !string.IsNullOrWhiteSpace(signedDateAndTime)
                            ? string.Format("Signed by {0} at {1}.", HttpUtility.HtmlEncode(signedUserName), HttpUtility.HtmlEncode(signedDateAndTime))
                            : DefaultNaValue;
                        content.AppendFormat("<strong>{0}</strong>: {1}", checkLabel, signatureValue);
                    }
                    else
                    {
                        // Every other type goes through CheckValueProcessor, and its result is
                        // inserted as returned.
                        var displayValue = CheckValueProcessor.ResolveCheckValue(check, timeZone, true, userIdNameMap);
                        // With a single unlabelled text-like check, only the value is written.
                        // This branch closes its own cell and row and then continues, because the
                        // shared closing code below would otherwise run a second time.
                        if (checkCount == 1)
                        {
                            if (string.Equals(type, "freetext", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(type, "textarea", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(type, "text", StringComparison.OrdinalIgnoreCase))
                            {
                                if (string.IsNullOrWhiteSpace(check["Check"]?.ToString()))
                                {
                                    content.AppendFormat("{0}", displayValue);
                                    content.Append("</td>");
                                    if ((i + 1) % columnsPerRow == 0 || i == checkCount - 1)
                                    {
                                        content.Append("</tr>");
                                    }
                                    continue;
                                }
                            }
                        }
                        content.AppendFormat("<strong>{0}</strong>: {1}", checkLabel, displayValue);
                    }
                    content.Append("</td>");
                    // The row closes after a full row of cells or after the last check, so a short
                    // final row is still terminated.
                    if ((i + 1) % columnsPerRow == 0 || i == checkCount - 1)
                    {
                        content.Append("</tr>");
                    }
                }
            }
            content.Append("</table>");

            // Only append signature table if not already returned above
            if (checksList.Any())
            {
                content.Append(BuildSignatureTableHtml(checksList, timeZone));
            }

            // Section files -> photos (always last)
            var sectionFiles = section["SectionFiles"];
            // Section files are rendered after the grid.
            if (sectionFiles != null && sectionFiles.HasValues)
            {
                // Read for each section that has files; this code path prefixes every value
                // without the absolute-URL check that BuildMediaUrl applies.
                var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                content.Append("<table class='attachments'>");
                content.Append("<tr><th>Attachments</th></tr>");
                content.Append("<tr><td>");
                content.Append("<div class='image-grid-container'>");
                // The first pass puts only images into one grid cell, and the second pass adds one
                // link row per non-image file. Images therefore appear before other files whatever
                // their order in the JSON. A file with no FileType counts as a non-image.
                foreach (var file in sectionFiles)
                {
                    var fileValue = string.Format("{0}{1}", mediaServerUrl, file["Value"]?.ToString()).Replace("\\", "/");
                    var fileType = file["FileType"]?.ToString();
                    if (fileType?.ToLower() == "image")
                    {
                        content.AppendFormat("<a href='{0}' target='_blank'><img src='{0}' alt='Image' class='image-grid'></a>", HttpUtility.HtmlAttributeEncode(fileValue));
                    }
                }
                content.Append("</div></td></tr>");
                foreach (var file in sectionFiles)
                {
                    var fileValue = string.Format("{0}{1}", mediaServerUrl, file["Value"]?.ToString()).Replace("\\", "/");
                    var fileType = file["FileType"]?.ToString();
                    if (fileType?.ToLower() != "image")
                    {
                        content.Append("<tr><td>");
                        // The link text is the last segment of the built URL, encoded for HTML.
                        content.AppendFormat("<a href='{0}' target='_blank' class='attachment-link'>{1}</a>", HttpUtility.HtmlAttributeEncode(fileValue), HttpUtility.HtmlEncode(Path.GetFileName(fileValue)));
                        content.Append("</td></tr>");
                    }
                }
                content.Append("</table>");
            }
            return content.ToString();
        }

        // Render a section as a table using TableConfig
        private static string RenderSectionTable(JToken section)
        {
            // Any exception while reading or converting TableConfig makes the method return an
            // empty string, which drops the whole section from the output.
            try
            {
                var tableConfig = section["TableConfig"];
                if (tableConfig == null) return string.Empty;

                // Columns come from TableConfig.CheckConfiguration.columnsItems. Each column is a
                // dictionary read through its "header", "field" and "type" keys.
                var columnsItems = tableConfig["CheckConfiguration"]?["columnsItems"]?
                    .ToObject<List<Dictionary<string, object>>>() ?? new List<Dictionary<string, object>>();

                // Rows are used only when "Rows" is a JSON array; anything else is treated as no
                // rows.
                var rows = tableConfig["Rows"]?.Type == JTokenType.Array
                    ? tableConfig["Rows"].ToObject<List<Dictionary<string, object>>>()
                    : new List<Dictionary<string, object>>();

                // Without columns there is nothing to lay out, so the section is omitted rather
                // than rendered as an empty table.
                if (!columnsItems.Any()) return string.Empty;

                var tableHtml = new StringBuilder();
                tableHtml.Append("<table class='inner-table' border='1' cellspacing='0' cellpadding='5' style='table-layout:fixed;width:100%;'>");

                // Header row
                tableHtml.Append("<tr>");
                foreach (var col in columnsItems)
                {
                    string header = col.ContainsKey("header") ? col["header"]?.ToString() : "";
                    string style = "";
                    // Serial-number and floor columns get a fixed narrow width, matched
                    // case-insensitively.
                    if (header.Equals("S.No", StringComparison.OrdinalIgnoreCase) || header.Equals("SR No.", StringComparison.OrdinalIgnoreCase)
                        || header.Equals("Floor", StringComparison.OrdinalIgnoreCase))
                        style = " style='width:60px;text-align:center;'";
                    tableHtml.AppendFormat("<th{0}>{1}</th>", style, HttpUtility.HtmlEncode(header));
                }
                tableHtml.Append("</tr>");

                // Data rows
                if (rows.Any())
                {
                    for (int r = 0; r < rows.Count; r++)
                    {
                        var row = rows[r];
                        tableHtml.Append("<tr>");
                        foreach (var col in columnsItems)
                        {
                            string field = col.ContainsKey("field") ? col["field"]?.ToString() : string.Empty;
                            // A cell stays N/A when its column has no field, or when the row lacks
                            // that field.
                            string cellValue = DefaultNaValue;
                            if (!string.IsNullOrEmpty(field))
                            {
                                if (field.Equals("sno", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A blank or missing sno value falls back to the 1-based row
                                    // position, so the third row shows "3".
                                    cellValue = row.ContainsKey(field) && !string.IsNullOrWhiteSpace(row[field]?.ToString()) ? row[field].ToString() : (r + 1).ToString();
                                }
                                else if (row.ContainsKey(field))
                                {
                                    var columnType = col.ContainsKey("type") && col["type"] != null
                                        ? col["type"].ToString()
                                        : string.Empty;
                                    // Columns typed "date" are normalised through
                                    // FormatTableDateCell; other values are shown as text, and a
                                    // blank value becomes N/A.
                                    if (string.Equals(columnType, "date", StringComparison.OrdinalIgnoreCase))
                                    {
                                        cellValue = FormatTableDateCell(row[field]);
                                    }
                                    else
                                    {
                                        var rowValue = row[field]?.ToString();
                                        cellValue = string.IsNullOrWhiteSpace(rowValue) ? DefaultNaValue : rowValue;
                                    }
                                }
                            }
                            // Every cell value is HTML-encoded, including the N/A fallback.
                            tableHtml.AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(cellValue));
                        }
                        tableHtml.Append("</tr>");
                    }
                }
                else
                {
                    // Add one empty row if no data
                    tableHtml.Append("<tr>");
                    // With no rows, one row of N/A cells is emitted, one for each column, so the
                    // header never stands alone.
                    foreach (var col in columnsItems)
                    {
                        tableHtml.AppendFormat("<td>{0}</td>", DefaultNaValue);
                    }
                    tableHtml.Append("</tr>");
                }

                tableHtml.Append("</table>");
                return tableHtml.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Converts a table cell value to dd-MMM-yyyy using the invariant culture, without
        /// time-zone conversion. Null, blank, "0" and unparsable values all yield the N/A text.
        /// </summary>
        internal static string FormatTableDateCell(object value)
        {
            if (value == null)
            {
                return DefaultNaValue;
            }

            var raw = value.ToString();
            if (string.IsNullOrWhiteSpace(raw) || raw == "0")
            {
                return DefaultNaValue;
            }

            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateValue))
            {
                return dateValue.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
            }

            return DefaultNaValue;
        }

        // Build HTML table for signature checks
        private static string BuildSignatureTableHtml(List<JToken> signatureChecks, string timeZone)
        {
            // Returns an empty string for null or empty input, so nothing, not even the heading,
            // is emitted.
            if (signatureChecks == null || !signatureChecks.Any()) return string.Empty;

            var html = new StringBuilder();
            html.Append("<h4>Inspection Team</h4>");
            html.Append("<table style='width:100%; border-collapse:collapse;'>");
            html.Append("<tr>");
            html.Append("<th style='border:1px solid #000; padding:6px;'>Inspected by</th>");
            html.Append("<th style='border:1px solid #000; padding:6px;'>Name</th>");
            html.Append("<th style='border:1px solid #000; padding:6px;'>Date</th>");
            html.Append("<th style='border:1px solid #000; padding:6px;'>Status</th>");
            html.Append("</tr>");

            foreach (var check in signatureChecks)
            {
                var label = check["Check"]?.ToString() ?? "";
                var signedUserName = check["SignatureConfiguration"]?["SignedUserName"]?.ToString();
                var signedDateAndTime = check["SignatureConfiguration"]?["SignedDateAndTime"]?.ToString();
                var signedDateStr = string.Empty;
                // The timestamp is parsed with the current culture and shown in the caller's time
                // zone. If parsing fails, the Date cell is left blank.
                if (!string.IsNullOrWhiteSpace(signedDateAndTime) && DateTime.TryParse(signedDateAndTime, out var signedDate))
                {
                    signedDateStr = TimeConverter.LocalTime(signedDate, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
                }
                // Status depends only on both strings being non-blank, so an unparsable timestamp
                // can still show "Signed" with an empty date.
                var status = (!string.IsNullOrWhiteSpace(signedUserName) && !string.IsNullOrWhiteSpace(signedDateAndTime)) ? "Signed" : "Unsigned";

                html.Append("<tr>");
                html.Append(string.Format("<td style='border:1px solid #000; padding:6px;'>{0}</td>", HttpUtility.HtmlEncode(label)));
                html.Append(string.Format("<td style='border:1px solid #000; padding:6px;'>{0}</td>", HttpUtility.HtmlEncode(signedUserName ?? "")));
                html.Append(string.Format("<td style='border:1px solid #000; padding:6px;'>{0}</td>", signedDateStr));
                html.Append(string.Format("<td style='border:1px solid #000; padding:6px; text-align:center;'>{0}</td>", status));
                html.Append("</tr>");
            }
            html.Append("</table>");
            return html.ToString();
        }

        /// <summary>
        /// Returns &lt;tr&gt; rows of user, time, comments and attachments for the template's
        /// history table. Blank input, invalid JSON and an empty array all give an empty string.
        /// </summary>
        private static string BuildTransitionHistoryHtml(string transitionHistoryJson, string timeZone)
        {
            if (string.IsNullOrWhiteSpace(transitionHistoryJson))
            {
                return string.Empty;
            }

            JArray transitionHistory;
            try
            {
                // JArray.Parse needs a top-level JSON array; an object or malformed text throws
                // and is treated as no history.
                transitionHistory = JArray.Parse(transitionHistoryJson);
            }
            catch
            {
                return string.Empty;
            }

            if (transitionHistory == null || !transitionHistory.HasValues)
            {
                return string.Empty;
            }

            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;
            var output = new StringBuilder();

            foreach (var transition in transitionHistory)
            {
                // A missing UserName becomes the N/A text.
                var userName = transition?["UserName"]?.ToString() ?? DefaultNaValue;
                var transitionDateTime = DefaultNaValue;

                var transitionTimeRaw = transition?["TransitionedAt"]?.ToString();
                // RoundtripKind keeps a trailing Z or offset in the parsed value before the
                // time-zone conversion. Unparsable times remain N/A.
                if (!string.IsNullOrWhiteSpace(transitionTimeRaw)
                    && DateTime.TryParse(transitionTimeRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var transitionedAt))
                {
                    transitionDateTime = TimeConverter.LocalTime(transitionedAt, timeZone)
                        .ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
                }

                var commentsRaw = transition?["Comments"]?.ToString();
                // The helper converts the raw comments into the cell's content, with N/A as its
                // fallback. The result is inserted without further encoding.
                var comments = TransitionHistoryCommentsHelper.ToHtml(commentsRaw, DefaultNaValue, false, false);

                // Keep attachment or hyperlink so user can view the file
                var attachmentsHtml = new StringBuilder();
                var sectionFiles = transition?["SectionFiles"];
                if (sectionFiles != null && sectionFiles.HasValues)
                {
                    foreach (var file in sectionFiles)
                    {
                        // Entries with a blank Value are skipped; the others become links labelled
                        // with their file name.
                        var fileValue = file?["Value"]?.ToString();
                        if (string.IsNullOrWhiteSpace(fileValue))
                        {
                            continue;
                        }

                        var absoluteUrl = string.Format("{0}{1}", mediaServerUrl, fileValue).Replace("\\", "/");
                        var fileName = Path.GetFileName(fileValue);
                        attachmentsHtml.AppendFormat("<a href='{0}' target='_blank'>{1}</a><br/>", HttpUtility.HtmlAttributeEncode(absoluteUrl), HttpUtility.HtmlEncode(fileName));
                    }
                }
                // Links derived from the comments' file changes are added after the section-file
                // links in the same cell.
                attachmentsHtml.Append(TransitionHistoryCommentsHelper.FileChangesToHtml(commentsRaw, mediaServerUrl));

                output.Append("<tr>");
                output.AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(userName));
                output.AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(transitionDateTime));
                output.AppendFormat("<td>{0}</td>", comments);
                // The cell shows N/A only when neither section files nor file changes produced any
                // output.
                output.AppendFormat("<td>{0}</td>", attachmentsHtml.Length > 0 ? attachmentsHtml.ToString() : DefaultNaValue);
                output.Append("</tr>");
            }

            return output.ToString();
        }

        /// <summary>
        /// Formats a DateTime, or a parseable string, in the caller's time zone using
        /// PTW_PDF_DATE_FORMAT. An unparsable non-blank string is returned unchanged, and any other
        /// value, including null or blank, yields null.
        /// </summary>
        private static string FormatDateWithFallback(object value, string timeZone)
        {
            var ptwPdfDateFormat = ConfigurationManager.AppSettings["PTW_PDF_DATE_FORMAT"];
            switch (value)
            {
                case DateTime dateValue:
                    return TimeConverter.LocalTime(dateValue, timeZone).ToString(ptwPdfDateFormat);
                case string dateString when !string.IsNullOrWhiteSpace(dateString):
                    if (DateTime.TryParse(dateString, out var parsedDate))
                    {
                        return TimeConverter.LocalTime(parsedDate, timeZone).ToString(ptwPdfDateFormat);
                    }
                    return dateString;
                default:
                    return null;
            }
        }
    }
}

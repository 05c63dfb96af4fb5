/*
 * Renders two kinds of PDF from HTML templates. The QR export builds a list of placeholder and
 * content pairs and passes it, with a configured template and executable, to PdfDocumentGenerator.
 * The Safety Kaizen V2 export first finds a template through an organisation-specific fallback
 * chain and substitutes simple {Token} values. It then parses the checks JSON into a SectionMap
 * and hydrates the skeleton in a fixed order: section names, check labels, check values, dynamic
 * table rows, then file lists. The hydrated HTML goes to a temporary file, which is converted and
 * then deleted. Values taken from the kaizen data are HTML-encoded before insertion.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Models.DTOs.SafetyKaizenV2;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// All members are static; the state for one export lives in locals and in the SectionMap built
    /// for that call.
    /// </summary>
    public class ExportSafetyKaizenV2PdfHelper
    {
        /// <summary>
        /// Extensions that IsImageFile treats as images when a file's FileType does not already
        /// mention image. They are compared case-insensitively with Path.GetExtension, which
        /// includes the leading dot.
        /// </summary>
        private static readonly string[] ImageExtensions = new[]
        {
            ".jpg",
            ".jpeg",
            ".png",
            ".gif",
            ".bmp",
            ".webp",
            ".svg"
        };

        /// <summary>
        /// Builds the QR poster PDF from the template named by templateFile, which is relative to
        /// API_BASE_FOLDER. No HTML file is written here: the template path and four placeholder
        /// values go straight to the generator executable, which writes to outputAbsoluteFilePath.
        /// </summary>
        public static void ExportQrCodePDF(
            string qrImagePath,
            string organisationBannerRelativePath,
            string organisationName,
            string outputAbsoluteFilePath,
            string templateFile)
        {
            // Path.Combine throws when either setting is missing (null), so both keys must be
            // configured.
            string baseDir = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            string exeFileName = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            string executablePath = Path.Combine(baseDir, exeFileName);
            
            string productLogoRelativePath = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
            string templateFilePath = Path.Combine(baseDir, templateFile);
            string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

            // The media server URL and the QR path are joined without a separator, unlike
            // CombineUrl, so any slash between them must come from one of the two values.
            // Backslashes become forward slashes before the whole URL is HTML-encoded for the
            // single-quoted attribute.
            string qrImageUrl = HtmlEncode($"{mediaServerUrl}{qrImagePath}".Replace("\\", "/"));
            string qrImageHtml = $"<img src='{qrImageUrl}' alt='QR Code' class='qr-code' />";

            string organisationBannerHtml = string.Empty;
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                // This uses the same plain concatenation as the QR URL but without backslash
                // conversion. The encoded URL serves as both the link target and the image source.
                string bannerUrl = HtmlEncode($"{mediaServerUrl}{organisationBannerRelativePath}");
                organisationBannerHtml =
                    $"<a href='{bannerUrl}' target='_blank'>" +
                    $"<img src='{bannerUrl}' alt='Organisation Banner'>" +
                    "</a>";
            }
            else
            {
                // Without a banner path the organisation name is shown as a heading instead; a
                // null name encodes to an empty heading.
                organisationBannerHtml = $"<h2>{HtmlEncode(organisationName)}</h2>";
            }

            // Placeholder names must match those in the template. PtwProductLogo receives the raw
            // configured path, not an img tag, unlike the banner and QR entries.
            var contents = new List<ContentMetaData>
            {
                new ContentMetaData
                {
                    Placeholder = "OrganisationBanner",
                    Content = organisationBannerHtml ?? string.Empty
                },
                new ContentMetaData
                {
                    Placeholder = "PtwProductLogo",
                    Content = productLogoRelativePath ?? string.Empty
                },
                new ContentMetaData
                {
                    Placeholder = "KaizenQrImage",
                    Content = qrImageHtml ?? string.Empty
                },
                new ContentMetaData
                {
                    Placeholder = "CallToAction",
                    Content = "Scan the QR Code to create a CIP (idea/lean/6sigma/System)"
                }
            };

            // The template is used directly from disk here. The kaizen export instead passes a
            // hydrated temporary copy with an empty placeholder list.
            PdfDocumentGenerator.GeneratePdfByTemplate(
                executablePath,
                templateFilePath,
                contents,
                outputAbsoluteFilePath);
        }

        /// <summary>
        /// Builds a Safety Kaizen V2 PDF. userIdNameMap maps user ids to names, and
        /// associationNameMapByModuleId maps entity ids to names per target module id; both feed
        /// the name lookups for module-association table cells. Null maps are replaced by empty
        /// ones, and a blank submittedByName renders as &amp;nbsp;.
        /// </summary>
        public static void ExportSafetyKaizenV2PDF(
            SafetyKaizenV2ResponseDto safetyKaizen,
            string organisationBannerRelativePath,
            Dictionary<int, string> userIdNameMap,
            Dictionary<int, Dictionary<int, string>> associationNameMapByModuleId,
            string outputAbsoluteFilePath,
            string submittedByName = null)
        {
            string baseDir = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            string exeFileName = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            string executablePath = Path.Combine(baseDir, exeFileName);

            string templateRelative = ConfigurationManager.AppSettings["SAFETY_KAIZEN_V2_PDF_TEMPLATE"];
            string templatesRoot = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
            string globalTemplates = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];

            // The type folder is the configured prefix, or the literal default, followed by the
            // category id. For example, prefix SafetyKaizenV2Type_ and category 3 give
            // SafetyKaizenV2Type_3, and a null kaizen gives SafetyKaizenV2Type_0.
            string safetyKaizenTypeFolder =
                string.Concat(
                    ConfigurationManager.AppSettings["SAFETY_KAIZEN_V2_TYPE"] ?? "SafetyKaizenV2Type_",
                    safetyKaizen?.CategoryId ?? 0);
            // A null kaizen makes the organisation folder "0".
            string orgId = (safetyKaizen?.OrganisationId ?? 0).ToString();

            // Finds the most specific template that exists; ResolveTemplatePath describes the
            // search order. Throws when SAFETY_KAIZEN_V2_PDF_TEMPLATE is blank.
            string templatePath = ResolveTemplatePath(
                baseDir,
                templatesRoot,
                globalTemplates,
                orgId,
                "SafetyKaizen",
                safetyKaizenTypeFolder,
                templateRelative);

            // With an empty media URL, CombineUrl returns relative paths unchanged apart from
            // slash direction.
            string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;
            string submittedBy = string.IsNullOrWhiteSpace(submittedByName) ? string.Empty : submittedByName;

            // Build organisation banner HTML
            string organisationBannerHtml;
            // The banner URL is built with CombineUrl, so exactly one slash separates the base
            // from the path.
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                string bannerUrl = HtmlEncode(CombineUrl(mediaServerUrl, organisationBannerRelativePath));
                organisationBannerHtml =
                    $"<a href='{bannerUrl}' target='_blank'><img src='{bannerUrl}' alt='Organisation Banner'></a>";
            }
            else
            {
                // A non-breaking space keeps the banner cell from collapsing when there is no
                // banner.
                organisationBannerHtml = "&nbsp;";
            }

            // Read the skeleton template
            string skeleton = File.ReadAllText(templatePath, Encoding.UTF8);

            // Simple token replacements (no nested divs in these fields)
            var tokenReplacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "OrganisationBanner",  organisationBannerHtml ?? string.Empty },
                { "KaizenUid",           HtmlCellText(safetyKaizen?.Uid) },
                { "SiteName",            HtmlCellText(safetyKaizen?.SiteName) },
                { "CategoryName",        HtmlCellText(safetyKaizen?.CategoryName) },
                { "SubmittedBy",         HtmlCellText(submittedBy) },
                { "GeneratedOn",         HtmlCellText(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture)) }
            };

            // string.Replace is ordinal and case-sensitive. Although the dictionary ignores case,
            // each {Token} in the template must therefore use the same casing as its key. The
            // values are already encoded, except the banner, which is HTML markup and goes in as
            // is.
            foreach (var kv in tokenReplacements)
            {
                skeleton = skeleton.Replace("{" + kv.Key + "}", kv.Value ?? string.Empty);
            }

            // Parse checks JSON and build section map for hydration
            var sm = BuildSafetyKaizenSectionMap(
                safetyKaizen?.Checks,
                userIdNameMap ?? new Dictionary<int, string>(),
                associationNameMapByModuleId ?? new Dictionary<int, Dictionary<int, string>>());

            // Inject submittedBy into section map so dynamic table hydration can inject it into Function Proposal rows
            sm.SubmittedBy = submittedBy ?? string.Empty;

            // Hydrate skeleton: replace &nbsp; placeholders for checks, table columns and files
            string html = HydrateSafetyKaizenSkeleton(skeleton, sm, mediaServerUrl);

            // Write hydrated HTML to a temp file, generate PDF, then delete temp
            string tempHtmlPath = Path.Combine(Path.GetTempPath(), "safety_kaizen_v2_" + Guid.NewGuid().ToString("N") + ".html");
            // The temporary file name contains a fresh GUID, so simultaneous exports do not
            // overwrite each other's HTML.
            File.WriteAllText(tempHtmlPath, html, Encoding.UTF8);

            // The finally block removes the temporary HTML whether or not PDF generation throws.
            try
            {
                PdfDocumentGenerator.GeneratePdfByTemplate(
                    executablePath,
                    tempHtmlPath,
                    new List<ContentMetaData>(),
                    outputAbsoluteFilePath);
            }
            finally
            {
                if (File.Exists(tempHtmlPath))
                {
                    File.Delete(tempHtmlPath);
                }
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // Section map types and builder
        // ─────────────────────────────────────────────────────────────────────

        private sealed class SectionMap
        {
            /// <summary>
            /// Sections keyed by SectionId; a later section with the same id replaces the earlier
            /// one.
            /// </summary>
            public Dictionary<int, SectionEntry> Sections { get; } = new Dictionary<int, SectionEntry>();
            /// <summary>
            /// Holds every check with a non-blank Id across all sections, keyed by that Id with
            /// case ignored. The skeleton lookups build keys as sectionId_checkId, so only checks
            /// whose Id has that form are found. When an Id repeats, the last check seen is kept.
            /// </summary>
            public Dictionary<string, JToken> AllChecks { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
            public Dictionary<int, Dictionary<int, string>> AssociationNameMapByModuleId { get; set; } = new Dictionary<int, Dictionary<int, string>>();
            /// <summary>
            /// Set after the map is built. Used for the submitted-by column of section 9, both in
            /// its generated rows and in its fallback row.
            /// </summary>
            public string SubmittedBy { get; set; } = string.Empty;
        }

        /// <summary>
        /// One entry of the checks JSON Sections array, with its checks and table configuration
        /// pulled out for the hydration steps.
        /// </summary>
        private sealed class SectionEntry
        {
            public int SectionId { get; set; }
            public string SectionName { get; set; }
            public string SectionType { get; set; }
            public int Rank { get; set; }
            public bool IsSectionTable { get; set; }
            public JToken Raw { get; set; }
            public JToken TableConfigRaw { get; set; }
            /// <summary>
            /// Row objects from TableConfig.Rows, each mapping field names such as check_1 to cell
            /// values. The list stays empty when the section defines no rows.
            /// </summary>
            public List<JToken> TableRows { get; set; } = new List<JToken>();
            /// <summary>
            /// All checks in JSON order, including those without an Id, which Checks leaves out.
            /// File extraction and display-value extraction both iterate this list.
            /// </summary>
            public List<JToken> ChecksOrdered { get; set; } = new List<JToken>();
            public Dictionary<string, JToken> Checks { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
            public List<FileDetail> SectionFiles { get; set; } = new List<FileDetail>();
        }

        /// <summary>
        /// A file reference. Value is a path relative to the media server or an absolute http(s)
        /// URL, and FileType is free text in which IsImageFile looks for "image".
        /// </summary>
        private sealed class FileDetail
        {
            public string Value { get; set; }
            public string FileType { get; set; }
        }

        /// <summary>
        /// Turns the checks JSON ({ "Sections": [...] }) into a SectionMap. Null JSON, or a missing
        /// or non-array Sections, yields a map with no sections that still carries the name
        /// lookups. Later steps then find no sections and fall back to their defaults.
        /// </summary>
        private static SectionMap BuildSafetyKaizenSectionMap(
            JToken checksJson,
            Dictionary<int, string> userIdNameMap,
            Dictionary<int, Dictionary<int, string>> associationNameMapByModuleId)
        {
            var map = new SectionMap
            {
                UserIdNameMap = userIdNameMap ?? new Dictionary<int, string>(),
                AssociationNameMapByModuleId = associationNameMapByModuleId ?? new Dictionary<int, Dictionary<int, string>>()
            };

            if (checksJson == null)
            {
                return map;
            }

            var sections = checksJson["Sections"] as JArray;
            if (sections == null)
            {
                return map;
            }

            foreach (var sec in sections)
            {
                // Sections whose SectionId is missing or 0 are skipped entirely, so their checks
                // are never indexed either.
                int sectionId = sec["SectionId"]?.Value<int>() ?? 0;
                if (sectionId == 0)
                {
                    continue;
                }

                var section = new SectionEntry
                {
                    SectionId = sectionId,
                    SectionName = sec["SectionName"]?.ToString() ?? string.Empty,
                    SectionType = sec["SectionType"]?.ToString()?.ToLowerInvariant() ?? string.Empty,
                    Rank = sec["Rank"]?.Value<int>() ?? 0,
                    IsSectionTable = sec["IsSectionTable"]?.Value<bool>() ?? false,
                    Raw = sec
                };

                // TableConfig is kept whole because GetColumnsItems later reads the column
                // definitions from it.
                var tableConfig = sec["TableConfig"];
                if (tableConfig != null)
                {
                    section.TableConfigRaw = tableConfig;
                    var rows = tableConfig["Rows"] as JArray;
                    if (rows != null)
                    {
                        section.TableRows = rows.ToList();
                    }
                }

                // A missing or non-array Checks behaves like an empty list.
                var checks = sec["Checks"] as JArray ?? new JArray();
                foreach (var chk in checks)
                {
                    var id = chk["Id"]?.ToString();
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    // Indexer assignment is used rather than Add, so a duplicate Id overwrites the
                    // earlier check instead of throwing.
                    section.Checks[id] = chk;
                    map.AllChecks[id] = chk;
                }
                section.ChecksOrdered = checks.ToList();

                // File entries with a blank Value are dropped here, before anything is rendered.
                var sectionFiles = sec["SectionFiles"] as JArray;
                if (sectionFiles != null)
                {
                    section.SectionFiles = sectionFiles
                        .Select(f => new FileDetail
                        {
                            Value = f["Value"]?.ToString() ?? string.Empty,
                            FileType = f["FileType"]?.ToString() ?? string.Empty
                        })
                        .Where(f => !string.IsNullOrWhiteSpace(f.Value))
                        .ToList();
                }

                map.Sections[sectionId] = section;
            }

            return map;
        }

        /// <summary>
        /// Replaces empty skeleton HTML elements with actual data values from the section map.
        /// Uses element id attributes for matching (id="Section_{sId}", id="Check_{sId}_{cId}_label", id="Check_{sId}_{cId}", id="SectionFiles_{sId}").
        /// </summary>
        private static string HydrateSafetyKaizenSkeleton(string html, SectionMap sm, string mediaServerUrl)
        {
            // 1. Hydrate data-section name cells/divs
            //    Skeleton: <td id="Section_{id}">&nbsp;</td> or <div id="Section_{id}">&nbsp;</div>
            html = Regex.Replace(
                html,
                @"(<(?:td|th|div|span)(?=[^>]*\bid=""Section_(\d+)"")[^>]*>)([\s\S]*?)(</(?:td|th|div|span)>)",
                m =>
                {
                    // Step 1 pattern: the lookahead finds id="Section_N" anywhere in the opening
                    // tag, and group 2 is N. Group 3 is the current inner content up to the first
                    // closing td, th, div or span, so these cells should not nest such elements.
                    // Unknown ids, and ids whose digits overflow int (parsed as 0), keep the
                    // skeleton content. So do sections with a blank name.
                    var sectionId = ParseIntSafe(m.Groups[2].Value);
                    if (!sm.Sections.TryGetValue(sectionId, out var sec))
                        return m.Value;
                    var safeName = string.IsNullOrWhiteSpace(sec.SectionName)
                        ? m.Groups[3].Value
                        : HtmlEncode(sec.SectionName);
                    return m.Groups[1].Value + safeName + m.Groups[4].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // 2a. Hydrate check label cells
            //     Skeleton: <span id="Check_{sId}_{cId}_label">&nbsp;</span>
            html = Regex.Replace(
                html,
                @"(<span[^>]*\bid=""Check_(\d+)_(\d+)_label""[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    // The key is sectionId_checkId; for example, id Check_4_12_label looks up
                    // "4_12" in AllChecks.
                    var checkKey = m.Groups[2].Value + "_" + m.Groups[3].Value;
                    if (!sm.AllChecks.TryGetValue(checkKey, out var chk))
                        return m.Value;

                    // Use 'Check' label if available
                    var labelText = chk["Check"]?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(labelText))
                        return m.Value;

                    // Skip if the existing content is already the same label text — avoids duplication
                    // when the skeleton already has the label and no override is needed
                    var existingText = m.Groups[4].Value?.Trim();
                    if (string.Equals(existingText, labelText, StringComparison.OrdinalIgnoreCase))
                        return m.Value;

                    // Label text is encoded, but its newlines are not turned into <br/> as they
                    // are in value cells.
                    return m.Groups[1].Value + HtmlEncode(labelText) + m.Groups[5].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // 2b. Hydrate check value cells
            //     Skeleton: <td id="Check_{sId}_{cId}">&nbsp;</td> (also div or span).
            //     The Cause/Corrective Action and Function Proposal tables go through the dynamic
            //     <!--{TABLE_ROWS_{sId}}--> path instead.
            html = Regex.Replace(
                html,
                @"(<(td|div|span)[^>]*\bid=""Check_(\d+)_(\d+)""[^>]*>)([\s\S]*?)(</\2>)",
                m =>
                {
                    // The pattern needs the closing quote right after the check number, so the
                    // _label ids from step 2a never match here. The \2 backreference makes the
                    // closing tag the same element type as the opening one.
                    var checkKey = m.Groups[3].Value + "_" + m.Groups[4].Value;
                    if (!sm.AllChecks.TryGetValue(checkKey, out var chk))
                        return m.Value;
                    // A check whose Value is null or missing resolves to empty, which HtmlCellText
                    // turns into &nbsp;.
                    var resolved = ResolveCheckDisplayValue(chk, sm);
                    // Strips the label prefix again, which matters for date values because
                    // ResolveCheckDisplayValue returns those without stripping.
                    resolved = NormalizeCheckDisplayValue(chk, resolved);

                    // Keeping the opening tag preserves the Check_{sId}_{cId} id.
                    // HydrateSectionFiles later searches the page for that id to detect full-form
                    // sections.
                    return m.Groups[1].Value + HtmlCellText(resolved) + m.Groups[6].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // 3. Hydrate dynamic table rows
            //    Skeleton: <!--{TABLE_ROWS_{sId}}--> comment → replace with actual <tr> rows
            html = GenerateDynamicTableRows(html, sm);

            // 4. Hydrate file cells
            //    Skeleton: <div id="SectionFiles_{sId}">&nbsp;</div>
            html = HydrateSectionFiles(html, sm, mediaServerUrl);

            return html;
        }

        /// <summary>
        /// Replaces each &lt;!--{TABLE_ROWS_N}--&gt; comment with generated &lt;tr&gt; markup for
        /// section N. Column order comes from the field names in the section's columnsItems. Cell
        /// text is tried in order: option lookup, module-association names, then generic value
        /// resolution.
        /// </summary>
        private static string GenerateDynamicTableRows(string html, SectionMap sm)
        {
            return Regex.Replace(
                html,
                @"<!--\{TABLE_ROWS_(\d+)\}-->",
                m =>
                {
                    var sectionId = ParseIntSafe(m.Groups[1].Value);
                    if (!sm.Sections.TryGetValue(sectionId, out var sec) || sec.TableRows == null)
                    {
                        // Fallback for sections that don't define row-level data.
                        // Function Proposal (section 9) expects 4 columns and submittedBy in the 4th column.
                        if (sectionId == 9)
                        {
                            return "<tr><td>&nbsp;</td><td>&nbsp;</td><td>&nbsp;</td><td class=\"submitted-by-cell\">" + HtmlCellText(sm.SubmittedBy) + "</td></tr>";
                        }

                        return "<tr><td>&nbsp;</td><td>&nbsp;</td><td>&nbsp;</td></tr>";
                    }

                    var columns = GetColumnsItems(sec);
                    var columnFields = new List<string>();
                    if (columns != null && columns.Count > 0)
                    {
                        // Fields are taken from each column's "field" property in configured
                        // order; columns without one are dropped.
                        columnFields = columns
                            .Select(c => c?["field"]?.ToString())
                            .Where(f => !string.IsNullOrWhiteSpace(f))
                            .ToList();
                    }

                    // Fall back to the first three check columns when no columns are configured
                    if (columnFields.Count == 0)
                    {
                        columnFields.Add("check_1");
                        columnFields.Add("check_2");
                        columnFields.Add("check_3");
                    }

                    // Function Proposal section has a dedicated submittedBy column; always render at least 4 rows
                    int rowCount = sectionId == 9
                        ? Math.Max(sec.TableRows.Count, 4)
                        : sec.TableRows.Count;

                    // For a section other than 9 with no data rows, this gives one blank row; with
                    // the three default fields, that is a <tr> of three &nbsp; cells.
                    if (rowCount <= 0)
                    {
                        rowCount = sectionId == 9 ? 4 : 1;
                    }

                    // Example: section 9 with 2 data rows and 3 fields renders 4 rows, and rows 3
                    // and 4 are blank. The first row gets a fourth cell with rowspan 4 that holds
                    // the submitter.
                    var sb = new StringBuilder();
                    for (int i = 0; i < rowCount; i++)
                    {
                        // Rows past the data are padded with null, which
                        // ResolveTableCellDisplayValue turns into an empty string and HtmlCellText
                        // into &nbsp;.
                        var row = i < sec.TableRows.Count ? sec.TableRows[i] : null;
                        sb.Append("<tr>");

                        foreach (var field in columnFields)
                        {
                            // A field missing from the row yields a null cell, rendered as &nbsp;.
                            var cell = row?[field];
                            var cellDisplay = ResolveTableCellDisplayValue(cell, field, sec, sm);
                            sb.Append("<td>").Append(HtmlCellText(cellDisplay)).Append("</td>");
                        }

                        // Function Proposal (section 9): add submittedBy as a 4th column
                        // rowspan spans all rows so it appears once next to the first row only
                        if (sectionId == 9 && i == 0)
                        {
                            sb.Append("<td rowspan=\"")
                              .Append(rowCount)
                              .Append("\" class=\"submitted-by-cell\">")
                              .Append(HtmlCellText(sm.SubmittedBy))
                              .Append("</td>");
                        }

                        sb.Append("</tr>");
                    }

                    return sb.ToString();
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Fills each SectionFiles_N div in two parts. First come the section's check values,
        /// included only when the page has no per-check cells for N. Then come its files, rendered
        /// as linked images or plain links. If nothing is produced, the skeleton content is kept.
        /// </summary>
        private static string HydrateSectionFiles(string html, SectionMap sm, string mediaServerUrl)
        {
            return Regex.Replace(
                html,
                @"(<div[^>]*\bid=""SectionFiles_(\d+)""[^>]*>)([\s\S]*?)(</div>)",
                m =>
                {
                    var sectionId = ParseIntSafe(m.Groups[2].Value);
                    if (!sm.Sections.TryGetValue(sectionId, out var sec))
                        return m.Value;

                    // Full-form sections already render each check value explicitly via Check_{sId}_{cId} ids.
                    // Re-emitting check values here causes duplicate files/texts under the attachments section.
                    bool isFullFormSection = Regex.IsMatch(
                        html,
                        $@"\bid=""Check_{sectionId}_\d+""",
                        RegexOptions.IgnoreCase);

                    // Example: if the page contains id="Check_5_2", section 5 counts as full-form
                    // and only its files are listed. Otherwise every non-blank check value of
                    // section 5 is listed first, with any Before:/After: prefix removed.
                    var normalizedCheckValues = isFullFormSection
                        ? new List<string>()
                        : ExtractSectionCheckDisplayValues(sec, sm);

                    var files = new List<FileDetail>();

                    // SectionFiles entries go in first, so they win the de-duplication below over
                    // the same path found in a check value.
                    if (sec.SectionFiles != null && sec.SectionFiles.Any())
                    {
                        files.AddRange(sec.SectionFiles);
                    }

                    // Also extract files embedded in check Value arrays
                    var checkFiles = ExtractFilesFromChecks(sec);
                    if (checkFiles.Any())
                    {
                        files.AddRange(checkFiles);
                    }

                    // De-duplicates by trimmed path with case ignored, keeping the first entry and
                    // its FileType.
                    files = files
                        .Where(f => !string.IsNullOrWhiteSpace(f.Value))
                        .GroupBy(f => f.Value.Trim(), StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .ToList();

                    var sb = new StringBuilder();

                    // Render normalized check values
                    foreach (var checkValue in normalizedCheckValues)
                    {
                        sb.Append("<div>").Append(HtmlCellText(checkValue)).Append("</div>");
                    }

                    // Render actual file attachments
                    foreach (var file in files)
                    {
                        if (string.IsNullOrWhiteSpace(file.Value))
                            continue;

                        // CombineUrl passes absolute http(s) paths through and otherwise prefixes
                        // the media server URL. The result is encoded for the single-quoted href
                        // and src attributes.
                        var fileUrl = HtmlEncode(CombineUrl(mediaServerUrl, file.Value));
                        // Link text and alt text use only the last path segment.
                        var fileName = Path.GetFileName(file.Value);
                        var isImage = IsImageFile(file.Value, file.FileType);

                        if (isImage)
                        {
                            sb.Append("<a href='" + fileUrl + "' target='_blank'>")
                              .Append("<img src='" + fileUrl + "' alt='" + HtmlEncode(fileName) + "' class='photo-img' />")
                              .Append("</a>");
                        }
                        else
                        {
                            sb.Append("<div class='file-link'>")
                              .Append("<a href='" + fileUrl + "' target='_blank'>" + HtmlEncode(fileName) + "</a>")
                              .Append("</div>");
                        }
                    }

                    // When there are no check values and no files, the original inner content
                    // stays in place.
                    if (sb.Length == 0)
                        return m.Value;

                    return m.Groups[1].Value + sb + m.Groups[4].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Extracts the display text for each filled check in the section and collects them into a list.
        /// </summary>
        private static List<string> ExtractSectionCheckDisplayValues(SectionEntry section, SectionMap sm)
        {
            // Each check is resolved, stripped of its label and of a leading Before:/After:, and
            // kept only if non-blank. Duplicates are removed ignoring case, and first-seen order
            // is kept.
            var values = new List<string>();

            if (section == null || section.ChecksOrdered == null || !section.ChecksOrdered.Any())
            {
                return values;
            }

            foreach (var chk in section.ChecksOrdered)
            {
                var display = ResolveCheckDisplayValue(chk, sm);
                display = NormalizeCheckDisplayValue(chk, display);
                display = StripBeforeAfterPrefix(display);

                if (!string.IsNullOrWhiteSpace(display))
                {
                    values.Add(display.Trim());
                }
            }

            return values.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Example: "After : tidy bay" becomes "tidy bay". Only one leading Before or After label
        /// is removed, and blank input returns empty.
        /// </summary>
        private static string StripBeforeAfterPrefix(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return Regex.Replace(value.Trim(), @"^(Before|After)\s*\:\s*", string.Empty, RegexOptions.IgnoreCase).Trim();
        }

        /// <summary>
        /// Extracts file-type values from the Checks array of a SectionEntry.
        /// </summary>
        private static List<FileDetail> ExtractFilesFromChecks(SectionEntry sec)
        {
            // Only checks whose Type is "file" or "image", in any casing, contribute. An array
            // Value adds one entry per non-blank item, and a scalar adds one entry. FileType
            // records the check's type, so image checks render as images whatever their extension.
            var files = new List<FileDetail>();
            if (sec == null || sec.ChecksOrdered == null || !sec.ChecksOrdered.Any())
                return files;

            foreach (var chk in sec.ChecksOrdered)
            {
                var type = chk?["Type"]?.ToString() ?? string.Empty;
                if (!type.Equals("file", StringComparison.OrdinalIgnoreCase) &&
                    !type.Equals("image", StringComparison.OrdinalIgnoreCase))
                    continue;

                var valueToken = chk["Value"];
                if (valueToken == null || valueToken.Type == JTokenType.Null)
                    continue;

                if (valueToken.Type == JTokenType.Array)
                {
                    foreach (var item in (JArray)valueToken)
                    {
                        var path = item?.ToString();
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            files.Add(new FileDetail { Value = path, FileType = type });
                        }
                    }
                }
                else
                {
                    var path = valueToken.ToString();
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        files.Add(new FileDetail { Value = path, FileType = type });
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Converts a check's Value to display text; null gives empty. Arrays resolve each element
        /// and join them with ", ", and objects go through ResolveAnyValue. Scalars are
        /// date-formatted when Type is date; otherwise they are matched against CheckOptions by id
        /// or text, and failing that used raw. A leading copy of the check's label is stripped from
        /// every result except dates.
        /// </summary>
        private static string ResolveCheckDisplayValue(JToken chk, SectionMap sm)
        {
            var valueToken = chk?["Value"];
            if (valueToken == null || valueToken.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            var label = chk?["Check"]?.ToString();
            var type = chk?["Type"]?.ToString()?.ToLowerInvariant() ?? string.Empty;

            // Example: Value ["a", {"OptionText":"b"}, null] gives "a, b"; the null element
            // resolves to empty and is dropped.
            if (valueToken.Type == JTokenType.Array)
            {
                var vals = valueToken
                    .Select(v => ResolveAnyValue(v))
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .ToList();

                return StripKnownHeadingPrefix(label, string.Join(", ", vals));
            }

            if (valueToken.Type == JTokenType.Object)
            {
                var resolved = ResolveAnyValue(valueToken);
                if (string.IsNullOrWhiteSpace(resolved))
                {
                    return string.Empty;
                }

                return StripKnownHeadingPrefix(label, resolved);
            }

            var raw = valueToken.ToString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            if (string.Equals(type, "date", StringComparison.OrdinalIgnoreCase))
            {
                return FormatDateValue(raw);
            }

            // Example: raw "3" with an option whose OptionId is 3 and OptionText is "High" gives
            // "High". With no match, the raw value is used.
            var optionText = ResolveOptionText(chk, raw);
            if (!string.IsNullOrWhiteSpace(optionText))
            {
                return StripKnownHeadingPrefix(label, optionText);
            }

            return StripKnownHeadingPrefix(label, raw);
        }

        /// <summary>
        /// Turns any token into text recursively: arrays join their non-blank element texts with ",
        /// ", and scalars use their string form.
        /// </summary>
        private static string ResolveAnyValue(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            if (token.Type == JTokenType.Object)
            {
                // A present Value key wins outright, even when it resolves to blank. The result is
                // then empty and the name-like keys below are never consulted; for example,
                // {"Value": null, "Name": "X"} gives empty.
                var innerValueToken = token["Value"];
                if (innerValueToken != null)
                {
                    var resolvedInner = ResolveAnyValue(innerValueToken);
                    if (!string.IsNullOrWhiteSpace(resolvedInner))
                    {
                        return resolvedInner;
                    }

                    return string.Empty;
                }

                // Tried in priority order: OptionText, DisplayName, Text, Label, Name.
                var optionText = token["OptionText"]?.ToString();
                if (!string.IsNullOrWhiteSpace(optionText))
                {
                    return optionText;
                }

                var displayName = token["DisplayName"]?.ToString();
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    return displayName;
                }

                var text = token["Text"]?.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }

                var label = token["Label"]?.ToString();
                if (!string.IsNullOrWhiteSpace(label))
                {
                    return label;
                }

                var name = token["Name"]?.ToString();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }

                // An object with none of those keys renders as its JSON text.
                return token.ToString();
            }

            if (token.Type == JTokenType.Array)
            {
                var mapped = token.Select(ResolveAnyValue).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                return string.Join(", ", mapped);
            }

            return token.ToString();
        }

        /// <summary>
        /// Matches rawValue against CheckOptions in option order, by OptionId or by OptionText,
        /// with case ignored. The first option that matches either way wins. Returns empty when
        /// there are no options or no match, so the caller can fall back.
        /// </summary>
        private static string ResolveOptionText(JToken check, string rawValue)
        {
            if (check == null || string.IsNullOrWhiteSpace(rawValue))
            {
                return string.Empty;
            }

            var options = check["CheckOptions"] as JArray;
            if (options == null)
            {
                return string.Empty;
            }

            foreach (var opt in options)
            {
                var optionId = opt["OptionId"]?.ToString();
                var optionText = opt["OptionText"]?.ToString();

                if (!string.IsNullOrWhiteSpace(optionId) &&
                    string.Equals(optionId, rawValue, StringComparison.OrdinalIgnoreCase))
                {
                    // If the option matched by id has no OptionText, the raw value itself is
                    // returned.
                    return optionText ?? rawValue;
                }

                if (!string.IsNullOrWhiteSpace(optionText) &&
                    string.Equals(optionText, rawValue, StringComparison.OrdinalIgnoreCase))
                {
                    return optionText;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Gives the text for a table cell: option text from the column's options first, then
        /// module-association names, then generic resolution. Null or missing cells give empty,
        /// which renders as &amp;nbsp;.
        /// </summary>
        private static string ResolveTableCellDisplayValue(JToken cell, string fieldName, SectionEntry section, SectionMap map)
        {
            if (cell == null || cell.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            var optionDriven = ResolveColumnOptionText(fieldName, cell, section);
            if (!string.IsNullOrWhiteSpace(optionDriven))
            {
                return optionDriven;
            }

            var moduleAssociation = ResolveModuleAssociationName(fieldName, cell, section, map);
            if (!string.IsNullOrWhiteSpace(moduleAssociation))
            {
                return moduleAssociation;
            }

            return ResolveAnyValue(cell);
        }

        /// <summary>
        /// The column is chosen by the number in the field name, not by the field's position, so
        /// check_2 reads columnsItems[1]. Fields not shaped like check_N, and N outside 1 to the
        /// column count, give empty.
        /// </summary>
        private static string ResolveColumnOptionText(string fieldName, JToken cell, SectionEntry section)
        {
            var columnsItems = GetColumnsItems(section);
            if (columnsItems == null || columnsItems.Count == 0)
            {
                return string.Empty;
            }

            if (!TryGetFieldColumnIndex(fieldName, out var columnIndex))
            {
                return string.Empty;
            }

            if (columnIndex <= 0 || columnIndex > columnsItems.Count)
            {
                return string.Empty;
            }

            var columnConfig = columnsItems[columnIndex - 1];
            var options = GetColumnOptions(columnConfig);
            return ResolveOptionTextFromOptions(cell, options);
        }

        /// <summary>
        /// For columns of type module-association, maps the entity ids in the cell to names. The
        /// first lookup uses the association map of the column's target module id. Only if that
        /// yields nothing and the target module is Users does the user map apply. Ids without a
        /// name are skipped; for example, ids [4, 7] with module map {4: "Crane A"} give "Crane A".
        /// </summary>
        private static string ResolveModuleAssociationName(string fieldName, JToken cell, SectionEntry section, SectionMap map)
        {
            var columnsItems = GetColumnsItems(section);
            if (columnsItems == null || columnsItems.Count == 0)
            {
                return string.Empty;
            }

            if (!TryGetFieldColumnIndex(fieldName, out var columnIndex))
            {
                return string.Empty;
            }

            if (columnIndex <= 0 || columnIndex > columnsItems.Count)
            {
                return string.Empty;
            }

            var columnConfig = columnsItems[columnIndex - 1];
            var type = columnConfig?["type"]?.ToString() ?? string.Empty;
            if (!string.Equals(type, "module-association", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // The configuration object and its keys are each tried in camel and Pascal case. A
            // missing id gives 0, which skips the module-map lookup.
            int targetModuleId = columnConfig?["moduleAssociationConfiguration"]?["targetModuleId"]?.Value<int?>() ??
                                 columnConfig?["moduleAssociationConfiguration"]?["TargetModuleId"]?.Value<int?>() ??
                                 columnConfig?["ModuleAssociationConfiguration"]?["targetModuleId"]?.Value<int?>() ??
                                 columnConfig?["ModuleAssociationConfiguration"]?["TargetModuleId"]?.Value<int?>() ?? 0;

            // The same casing fallbacks apply; below, only the value Users, in any case, is acted
            // on.
            string targetModule = columnConfig?["moduleAssociationConfiguration"]?["targetModule"]?.ToString() ??
                                  columnConfig?["moduleAssociationConfiguration"]?["TargetModule"]?.ToString() ??
                                  columnConfig?["ModuleAssociationConfiguration"]?["targetModule"]?.ToString() ??
                                  columnConfig?["ModuleAssociationConfiguration"]?["TargetModule"]?.ToString() ?? string.Empty;

            var ids = ParseEntityIds(cell);
            if (ids.Count == 0)
            {
                return string.Empty;
            }

            var names = new List<string>();

            if (targetModuleId > 0 &&
                map?.AssociationNameMapByModuleId != null &&
                map.AssociationNameMapByModuleId.TryGetValue(targetModuleId, out var moduleMap) &&
                moduleMap != null)
            {
                foreach (var id in ids)
                {
                    if (moduleMap.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                    }
                }
            }

            if (!names.Any() && string.Equals(targetModule, "Users", StringComparison.OrdinalIgnoreCase) && map?.UserIdNameMap != null)
            {
                foreach (var id in ids)
                {
                    if (map.UserIdNameMap.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                    }
                }
            }

            if (!names.Any())
            {
                return string.Empty;
            }

            return string.Join(", ", names);
        }

        /// <summary>
        /// Collects positive integer ids from a scalar or from arbitrarily nested arrays, keeping
        /// first-seen order without duplicates. Zero, negatives and non-numeric text are dropped.
        /// Example: [3, "3", 0, [5, "x"]] gives [3, 5].
        /// </summary>
        private static List<int> ParseEntityIds(JToken token)
        {
            var ids = new List<int>();
            if (token == null || token.Type == JTokenType.Null)
            {
                return ids;
            }

            if (token.Type == JTokenType.Array)
            {
                foreach (var child in (JArray)token)
                {
                    ids.AddRange(ParseEntityIds(child));
                }

                return ids.Distinct().ToList();
            }

            if (int.TryParse(token.ToString(), out var singleId) && singleId > 0)
            {
                ids.Add(singleId);
            }

            return ids.Distinct().ToList();
        }

        /// <summary>
        /// Reads CheckConfiguration.columnsItems from the table config, accepting either casing of
        /// both names. Returns null when the section has no table config or none of the four
        /// spellings is an array.
        /// </summary>
        private static JArray GetColumnsItems(SectionEntry section)
        {
            var columnsItems = section?.TableConfigRaw?["CheckConfiguration"]?["columnsItems"] as JArray;
            if (columnsItems == null)
            {
                columnsItems = section?.TableConfigRaw?["CheckConfiguration"]?["ColumnsItems"] as JArray ??
                               section?.TableConfigRaw?["checkConfiguration"]?["columnsItems"] as JArray ??
                               section?.TableConfigRaw?["checkConfiguration"]?["ColumnsItems"] as JArray;
            }

            return columnsItems;
        }

        /// <summary>
        /// Finds a column's options array under options, Options, checkOptions or CheckOptions, in
        /// that order; returns null when none of them is an array.
        /// </summary>
        private static JArray GetColumnOptions(JToken columnConfig)
        {
            var options = columnConfig?["options"] as JArray;
            if (options == null)
            {
                options = columnConfig?["Options"] as JArray ??
                          columnConfig?["checkOptions"] as JArray ??
                          columnConfig?["CheckOptions"] as JArray;
            }

            return options;
        }

        /// <summary>
        /// The table-column counterpart of ResolveOptionText. For arrays, each element is mapped,
        /// unmatched elements are dropped and matches are joined with ", ". Scalars and objects are
        /// reduced to text before comparison.
        /// </summary>
        private static string ResolveOptionTextFromOptions(JToken valueToken, JArray options)
        {
            if (valueToken == null || options == null || options.Count == 0)
            {
                return string.Empty;
            }

            if (valueToken.Type == JTokenType.Array)
            {
                var mapped = new List<string>();
                foreach (var child in (JArray)valueToken)
                {
                    var optionText = ResolveOptionTextFromOptions(child, options);
                    if (!string.IsNullOrWhiteSpace(optionText))
                    {
                        mapped.Add(optionText);
                    }
                }

                return string.Join(", ", mapped);
            }

            // When generic resolution is blank, the token's own string is used instead, for
            // example the JSON of an object whose Value key is null.
            var raw = ResolveAnyValue(valueToken);
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = valueToken.ToString();
            }

            foreach (var opt in options)
            {
                // Id keys are tried in the order OptionId, optionId, Id, id, Value, value. Text
                // keys run from OptionText to label in the order written.
                var optionId = opt["OptionId"]?.ToString() ?? opt["optionId"]?.ToString() ?? opt["Id"]?.ToString() ?? opt["id"]?.ToString() ?? opt["Value"]?.ToString() ?? opt["value"]?.ToString();
                var optionText = opt["OptionText"]?.ToString() ?? opt["optionText"]?.ToString() ?? opt["Name"]?.ToString() ?? opt["name"]?.ToString() ?? opt["Text"]?.ToString() ?? opt["text"]?.ToString() ?? opt["Label"]?.ToString() ?? opt["label"]?.ToString();

                if (!string.IsNullOrWhiteSpace(optionId) &&
                    string.Equals(optionId, raw, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: cell 2 with option {"id": 2, "name": "Open"} gives "Open"; a
                    // matched option without text returns the raw value.
                    return optionText ?? raw;
                }

                if (!string.IsNullOrWhiteSpace(optionText) &&
                    string.Equals(optionText, raw, StringComparison.OrdinalIgnoreCase))
                {
                    return optionText;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses the 1-based column number from names like check_3, in any case. Names such as
        /// "notes", or digits that overflow int, return false with columnIndex 0.
        /// </summary>
        private static bool TryGetFieldColumnIndex(string fieldName, out int columnIndex)
        {
            columnIndex = 0;
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return false;
            }

            var match = Regex.Match(fieldName, @"^check_(\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return false;
            }

            return int.TryParse(match.Groups[1].Value, out columnIndex);
        }

        /// <summary>
        /// Removes a leading copy of the check's own label from an already resolved value. Without
        /// a label the value comes back untrimmed.
        /// </summary>
        private static string NormalizeCheckDisplayValue(JToken chk, string displayValue)
        {
            if (string.IsNullOrWhiteSpace(displayValue))
            {
                return string.Empty;
            }

            var label = chk?["Check"]?.ToString();
            if (string.IsNullOrWhiteSpace(label))
            {
                return displayValue;
            }

            return StripKnownHeadingPrefix(label, displayValue);
        }

        /// <summary>
        /// Removes up to three leading repetitions of the label, each optionally followed by a
        /// colon, with case ignored. For example, label "Location" and value "Location: location:
        /// Bay 3" give "Bay 3". A value that is only the label returns empty, and with a blank
        /// label the value is just trimmed.
        /// </summary>
        private static string StripKnownHeadingPrefix(string label, string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(label))
            {
                return rawValue.Trim();
            }

            var normalizedValue = rawValue.Trim();
            var normalizedLabel = label.Trim();

            for (var i = 0; i < 3; i++)
            {
                if (!normalizedValue.StartsWith(normalizedLabel, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                var remaining = normalizedValue.Substring(normalizedLabel.Length).TrimStart();
                if (remaining.StartsWith(":", StringComparison.Ordinal))
                {
                    remaining = remaining.Substring(1).TrimStart();
                }

                if (string.IsNullOrWhiteSpace(remaining))
                {
                    return string.Empty;
                }

                normalizedValue = remaining;
            }

            return normalizedValue;
        }

        /// <summary>
        /// Formats a parseable date as two-digit day, abbreviated month and four-digit year in
        /// invariant culture. Parsing tries the invariant culture first, then the server's current
        /// culture. Text that neither accepts is returned unchanged.
        /// </summary>
        private static string FormatDateValue(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }

            if (DateTime.TryParse(input, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ||
                DateTime.TryParse(input, out parsed))
            {
                return parsed.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
            }

            return input;
        }

        /// <summary>
        /// A file counts as an image if FileType contains "image" anywhere, such as in a MIME type.
        /// Otherwise it counts when the path's extension is in ImageExtensions.
        /// </summary>
        private static bool IsImageFile(string relativePath, string fileType)
        {
            if (!string.IsNullOrWhiteSpace(fileType) &&
                fileType.IndexOf("image", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            var extension = Path.GetExtension(relativePath) ?? string.Empty;
            return ImageExtensions.Any(x => x.Equals(extension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Joins base and path with exactly one slash by trimming trailing slashes from the base
        /// and leading slashes from the path. An absolute http(s) path, or a path with no base, is
        /// returned on its own. Backslashes always become forward slashes, and a blank path gives
        /// empty.
        /// </summary>
        private static string CombineUrl(string baseUrl, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            if (relativePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                relativePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return relativePath.Replace("\\", "/");
            }

            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return relativePath.Replace("\\", "/");
            }

            var safeBase = baseUrl.TrimEnd('/');
            var safePath = relativePath.TrimStart('/');
            return $"{safeBase}/{safePath}".Replace("\\", "/");
        }

        /// <summary>
        /// Returns the first file that exists, checking in order the org/module/type folder, the
        /// org/module folder, the org folder, the global templates folder and the base folder, all
        /// under baseDir. For example, org 12 and type folder SafetyKaizenV2Type_3 first try
        /// baseDir/root/12/SafetyKaizen/SafetyKaizenV2Type_3/file. If none exists, the base-folder
        /// path is returned, and the later File.ReadAllText throws.
        /// </summary>
        private static string ResolveTemplatePath(
            string baseDir,
            string templatesRoot,
            string globalPath,
            string orgId,
            string module,
            string typeFolder,
            string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new InvalidOperationException("SAFETY_KAIZEN_V2_PDF_TEMPLATE is not configured.");
            }

            // A rooted setting is returned as is, without checking that the file exists.
            if (Path.IsPathRooted(fileName))
            {
                return fileName;
            }

            // Path.Combine throws on a null part, so the templates root and global templates
            // settings must both be present.
            var candidates = new[]
            {
                Path.Combine(baseDir, templatesRoot, orgId, module, typeFolder, fileName),
                Path.Combine(baseDir, templatesRoot, orgId, module, fileName),
                Path.Combine(baseDir, templatesRoot, orgId, fileName),
                Path.Combine(baseDir, globalPath, fileName),
                Path.Combine(baseDir, fileName)
            };

            return candidates.FirstOrDefault(File.Exists) ?? candidates.Last();
        }

        /// <summary>
        /// Non-numeric or overflowing text gives 0. No section in the map has id 0, so matches that
        /// parse to 0 are left untouched.
        /// </summary>
        private static int ParseIntSafe(string value)
        {
            return int.TryParse(value, out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Null encodes as empty. WebUtility.HtmlEncode also encodes quote characters, so encoded
        /// values cannot end the single-quoted attributes built in this class.
        /// </summary>
        private static string HtmlEncode(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        private static string HtmlCellText(string value)
        {
            // Blank values become &nbsp; so table cells keep their height in the rendered PDF.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "&nbsp;";
            }

            // Encoding runs before line breaks become <br/>, so the inserted tags survive while
            // user text stays escaped. CRLF is replaced first so that no stray carriage return
            // remains.
            return HtmlEncode(value).Replace("\r\n", "<br/>").Replace("\n", "<br/>");
        }
    }
}

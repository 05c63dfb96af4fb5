/*
 * Turns one incident export record into a PDF by filling an HTML template and passing it to an
 * external PDF generator. ExportFirPDFAsync picks the organisation's template or the shared one,
 * then substitutes {Name} header tokens. HydrateFirSkeleton then runs a fixed chain of regex
 * rewrites keyed on element ids such as Section_N, Check_N_M and data-chk, driven by a SectionMap
 * built from the ConfigChecks JSON. The hydrated HTML is written to a temporary file, converted,
 * and deleted afterwards. Order matters: token replacement, check hydration and table-row
 * insertion must all finish before the final cleanup strips leftover tokens and placeholder
 * classes.
 */
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// All members are static, and the only shared state is the two configuration-derived fields.
    /// Concurrent exports therefore share nothing else and each writes its own temp file.
    /// </summary>
    public class FirPDFHelper
    {
        /// <summary>
        /// Text shown where a header token or a formatted date has no value. It is read once, when
        /// the class is first used, and falls back to "N/A" when the setting is missing.
        /// </summary>
        private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"] ?? "N/A";

        /// <summary>
        /// Holds lowercased, trimmed suffixes taken from a comma-separated setting; for example "
        /// .HEIC, .tiff" becomes [".heic", ".tiff"]. Empty entries are dropped, and an unset key
        /// gives an empty array, so no section image is then treated as unsupported.
        /// </summary>
        private static readonly string[] PdfUnsupportedImageTypes =
            (ConfigurationManager.AppSettings["PDF_UNSUPPORTED_IMAGE_TYPES"] ?? string.Empty)
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToLowerInvariant()).ToArray();

        /// <summary>
        /// Main entry point: loads the FIR HTML template skeleton, hydrates it with
        /// all FIR data, then calls the PDF executable to produce the final PDF.
        ///
        /// Checks in Sections[].Checks[] are global (not tied to a table section).
        /// They are looked up directly by SectionId + CheckId.
        /// </summary>
        public static async Task ExportFirPDFAsync(
            FirExportDbo firExport,
            string organisationBannerRelativePath,
            string organisationName,
            string outputAbsoluteFilePath,
            string timeZone)
        {
            // Every path is joined onto API_BASE_FOLDER. Path.Combine discards the earlier parts
            // if a later setting is itself a rooted path.
            string _apiAssemblyBasePath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            string binFilePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            string executableToolsAbsPath = Path.Combine(_apiAssemblyBasePath, binFilePath);

            var perOrgPdfRoot = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"]; // "PDF_TEMPLATES/{OrgID}/"
            var firTemplateFile = ConfigurationManager.AppSettings["FIR_PDF_TEMPLATE"];
            var generalPdfFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];
            // Prefix for every attachment and banner URL; stored relative paths are appended to it
            // as they are, with no separator added.
            string mediaHost = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

            // 1. Load organisation-specific HTML template skeleton
            var orgId = firExport.Details.OrganisationId.ToString();
            // The per-organisation template is tried first. When no file exists there, the same
            // file name is taken from the shared TEMPLATES_FOLDER, which is then read without a
            // further existence check.
            var orgSpecificTemplatePath = Path.Combine(_apiAssemblyBasePath, perOrgPdfRoot, orgId, firTemplateFile);
            if (!File.Exists(orgSpecificTemplatePath))
            {
                orgSpecificTemplatePath = Path.Combine(_apiAssemblyBasePath, generalPdfFolder, firTemplateFile);
            }

            // 2. Build organisation banner HTML
            string organisationBannerHtml;
            // With a banner path, the URL is the media host plus the relative path, encoded once
            // so it can sit inside the single-quoted href and src attributes. Without one, the
            // organisation name is shown as an encoded heading instead.
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                string absBanner = HtmlEncode($"{mediaHost}{organisationBannerRelativePath}");
                organisationBannerHtml = $"<a href='{absBanner}' target='_blank'><img src='{absBanner}' alt='Organisation Banner'></a>";
            }
            else
            {
                organisationBannerHtml = $"<h2>{HtmlEncode(organisationName)}</h2>";
            }

            // 3. Parse the FIR export details
            var details = firExport.Details;

            // 4. Read the HTML template skeleton
            string htmlContent = File.ReadAllText(orgSpecificTemplatePath, System.Text.Encoding.UTF8);

            // 5. Prepare ConfigChecks JSON and FIR Description
            JToken configChecks = null;
            // Malformed ConfigChecks text is swallowed here and leaves configChecks null. The
            // description lookup then returns an empty string instead of failing the export.
            if (!string.IsNullOrWhiteSpace(details.ConfigChecks))
            {
                try { configChecks = JToken.Parse(details.ConfigChecks); } catch { }
            }
            // Returns an empty string, not null, when no description-labelled check or legacy
            // Description field is found.
            string configFirDescription = GetDescriptionFromChecksInternal(configChecks);

            // 6. PASS 1: Replace {Placeholder} header tokens
            var placeholders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "OrganisationBanner", organisationBannerHtml },
                { "FirUID",         details.FirUid       ??  details.Uid          ?? DefaultNaValue },
                { "FirDate",        details.FirDate      ??  FormatNullableDate(details.FirTimestamp, timeZone, DefaultNaValue) },
                { "FirTime",        details.FirTime      ??  FormatNullableTime(details.FirTimestamp, timeZone, DefaultNaValue) },
                { "FirDescription", configFirDescription ??  DefaultNaValue },
                { "CategoryName",   details.CategoryName     ?? DefaultNaValue },
                { "OrganisationName",details.OrganisationName ?? organisationName ?? DefaultNaValue },
                { "SiteName",       details.SiteName         ?? DefaultNaValue },
                { "ReportedBy",     details.ReportedBy       ?? DefaultNaValue },
                { "StatusName",     details.StatusName       ?? DefaultNaValue },
            };

            // Each {Key} token is replaced with an ordinal, case-sensitive string replace, so the
            // dictionary's case-insensitive comparer only guards against duplicate keys. A token
            // spelled {firuid} survives until the final cleanup erases it. The banner goes in as
            // raw markup and every other value is HTML-encoded. This pass must precede
            // HydrateFirSkeleton, whose last step deletes any {Name} token still present.
            foreach (var kvp in placeholders)
                htmlContent = htmlContent.Replace("{" + kvp.Key + "}",
                    kvp.Key == "OrganisationBanner" ? (kvp.Value ?? string.Empty) : HtmlEncode(kvp.Value));

            // 7. Build FIR data map from ConfigChecks (Sections[].Checks[] are GLOBAL, no table section IDs)
            var sm = BuildFirSectionMap(details.ConfigChecks);

            // 8. PASS 2: Hydrate standard Value_Section_N spans
            string hydratedHtml = HydrateFirSkeleton(htmlContent, sm, firExport, timeZone);

            // 9. Write hydrated HTML to temp file
            string tempHtmlPath = Path.Combine(Path.GetTempPath(), "fir_" + Guid.NewGuid().ToString("N") + ".html");
            // The generator takes a file path, so the hydrated HTML goes to a uniquely named file
            // in the system temp folder. The GUID "N" format gives 32 hex digits, so concurrent
            // exports do not collide.
            File.WriteAllText(tempHtmlPath, hydratedHtml, System.Text.Encoding.UTF8);

            // 10. Call PDF toolkit executable
            try
            {
                // The generator call is synchronous and runs on a thread-pool thread so the caller
                // can await it. Any exception it throws surfaces at this await.
                await Task.Run(() =>
                {
                    // An empty metadata list is passed; nothing is added to it before generation.
                    var contentMeta = new List<ContentMetaData>();
                    PdfDocumentGenerator.GeneratePdfByTemplate(
                        executableToolsAbsPath,
                        tempHtmlPath,
                        contentMeta,
                        outputAbsoluteFilePath);
                });
            }
            finally
            {
                // Runs whether generation succeeded or threw, so the temp HTML never outlives the
                // call. An exception still reaches the caller after the delete.
                if (File.Exists(tempHtmlPath))
                    File.Delete(tempHtmlPath);
            }
        }

        /// <summary>
        /// Parses Sections[] from the FIR export's ConfigChecks JSON.
        /// FIR checks are GLOBAL (not table-row based), so we build a flat dictionary
        /// keyed by "sectionId_checkId" (e.g. "510_1").
        /// Also detects Table sections separately if any exist.
        /// </summary>
        private static SectionMap BuildFirSectionMap(string configChecksJson)
        {
            // The map comes back empty, never null, for blank, unparsable or Sections-less JSON.
            // Every later lookup then misses and leaves the template content as it is.
            var result = new SectionMap();
            if (string.IsNullOrWhiteSpace(configChecksJson)) return result;

            JObject root;
            // Only the parse is guarded. The root must be a JSON object, so an array root also
            // lands in the catch and yields an empty map.
            try { root = JObject.Parse(configChecksJson); }
            catch (Exception) { return result; }

            var sections = root["Sections"] as JArray;
            if (sections == null) return result;

            foreach (var sec in sections)
            {
                // A section without a SectionId, or with 0, is skipped entirely: none of its
                // checks, rows or files reach the map.
                int sectionId = sec["SectionId"]?.Value<int>() ?? 0;
                if (sectionId == 0) continue;

                var entry = new SectionEntry
                {
                    SectionId = sectionId,
                    SectionName = sec["SectionName"]?.ToString() ?? string.Empty,
                    SectionType = sec["SectionType"]?.ToString()?.ToLowerInvariant() ?? string.Empty,
                    Rank = sec["Rank"]?.Value<int>() ?? 0,
                    IsSectionTable = sec["IsSectionTable"]?.Value<bool>() ?? false,
                    Raw = sec,
                };

                // Table sections have TableConfig.Rows
                var rawTableConfig = sec["TableConfig"];
                // TableConfig is kept raw because Step G later reads
                // CheckConfiguration.columnsItems from it. A Rows array, when present, replaces
                // the default empty row list.
                if (rawTableConfig != null)
                {
                    entry.TableConfigRaw = rawTableConfig;
                    var rows = rawTableConfig["Rows"] as JArray;
                    if (rows != null)
                    {
                        entry.TableRows = rows.ToList();
                    }
                }

                // Parse Checks[] — these are GLOBAL for FIR (not per table row)
                var checksArray = sec["Checks"] as JArray ?? new JArray();
                // Each check is registered twice: under its own Id within the section, and in the
                // global AllChecks under "sectionId_id", so section 510 check "1" gives "510_1".
                // Checks without an Id are skipped. A repeated Id overwrites the earlier one, and
                // keys compare case-insensitively, so "A1" and "a1" collide.
                foreach (var chk in checksArray)
                {
                    string id = chk["Id"]?.ToString();
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    entry.Checks[id] = chk;
                    result.AllChecks[sectionId + "_" + id] = chk;
                }
                // Keeps every check in source order, including those skipped above for lacking an
                // Id.
                entry.ChecksOrdered = checksArray.ToList();

                // Parse section-level files
                var sfArray = sec["SectionFiles"] as JArray;
                // Attachments with an empty Value are dropped. When SectionFiles is absent, the
                // entry keeps its default empty list.
                if (sfArray != null)
                {
                    var list = new List<FileDetail>();
                    foreach (var f in sfArray)
                    {
                        var fd = new FileDetail
                        {
                            Value = f["Value"]?.ToString() ?? string.Empty,
                            FileType = f["FileType"]?.ToString() ?? string.Empty,
                        };
                        if (!string.IsNullOrWhiteSpace(fd.Value)) list.Add(fd);
                    }
                    entry.SectionFiles = list;
                }

                // A later section with the same SectionId replaces the earlier entry. The earlier
                // section's checks stay in AllChecks unless the same keys overwrite them.
                result.Sections[sectionId] = entry;
            }

            return result;
        }

        /// <summary>
        /// Replaces section header text and check field values in the HTML skeleton.
        /// FIR checks are GLOBAL per section (no table rows), so we use a flat lookup
        /// by "sectionId_checkId" (e.g. "510_1").
        ///
        /// Span ID format: Check_{SectionId}_{CheckId}
        ///   e.g. Check_510_1 → SectionId=510, CheckId=1
        ///
        /// Also handles radio -> data-chk="{SectionId}_{CheckId}_{OptionId}"
        /// </summary>
        private static string HydrateFirSkeleton(string html, SectionMap sm, FirExportDbo fir, string timeZone)
        {
            // ---------------------------------------------------------------
            // Step A: Replace Section Header Texts (<td id="Section_{Id}">)
            // ---------------------------------------------------------------
            html = Regex.Replace(html,
                @"(<(?:td|th|div)(?=[^>]*\bid=""Section_(\d+)"")[^>]*>)([\s\S]*?)(</(?:td|th|div)>)",
                m =>
                {
                    // Group 2 is the numeric id captured inside the lookahead, and group 3 is the
                    // current cell text. A section missing from the map keeps its template markup,
                    // and a blank SectionName keeps the template's own heading.
                    // HydrateSectionFiles later looks for the same id="Section_N" element to place
                    // attachments.
                    int sId = int.Parse(m.Groups[2].Value);
                    if (!sm.Sections.TryGetValue(sId, out var sec)) return m.Value;
                    string newName = string.IsNullOrWhiteSpace(sec.SectionName) ? m.Groups[3].Value : HtmlEncode(sec.SectionName);
                    return m.Groups[1].Value + newName + m.Groups[4].Value;
                }, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // ---------------------------------------------------------------
            // Step B: Replace Check Labels (<span id="Check_{SectionId}_{CheckId}_label">)
            // Lookup key: "{SectionId}_{CheckId}" e.g. "510_1"
            // ---------------------------------------------------------------
            html = Regex.Replace(html,
                @"(<span[^>]*\bid=""Check_(\d+)_(\w+)_label""[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    // For <span id="Check_510_1_label">, the key is "510_1" and the span body
                    // becomes the encoded "Check" text of that check. An unknown key or a blank
                    // label leaves the template text unchanged.
                    string key = m.Groups[2].Value + "_" + m.Groups[3].Value; // "510_1"
                    if (!sm.AllChecks.TryGetValue(key, out var chk)) return m.Value;
                    string labelText = chk["Check"]?.ToString();
                    if (string.IsNullOrWhiteSpace(labelText)) return m.Value;
                    return m.Groups[1].Value + HtmlEncode(labelText) + m.Groups[5].Value;
                }, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // ---------------------------------------------------------------
            // Step C: Replace Radio/Checkbox Option spans (<span data-chk="{SectionId}_{CheckId}_{OptionId}">)
            // ---------------------------------------------------------------
            html = Regex.Replace(html,
                @"(<span[^>]*\bdata-chk=""(\d+)_(\d+)_(\d+)""[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    // data-chk="510_3_2" splits into section 510, check 3 and option 2. The span
                    // receives a check-mark entity when that option is selected and a single space
                    // otherwise, including when the check is missing from the map.
                    string sIdStr = m.Groups[2].Value;
                    string cIdStr = m.Groups[3].Value;
                    string opId = m.Groups[4].Value;
                    string key2 = sIdStr + "_" + cIdStr;

                    if (!sm.AllChecks.TryGetValue(key2, out var chkOpt)) return m.Groups[1].Value + " " + m.Groups[6].Value;

                    bool isSelected = IsFirOptionSelected(chkOpt, opId);
                    string output = isSelected ? "&#10003;" : " ";
                    return m.Groups[1].Value + output + m.Groups[6].Value;
                }, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // ---------------------------------------------------------------
            // Step D: Replace Check Values in <td>/<th> table cells (<td id="Check_{SId}_{CId}">)
            // Must be substituted BEFORE generic spans Step E.
            // ---------------------------------------------------------------
            html = Regex.Replace(html,
                @"(<td[^>]*\bid=""Check_(\d+)_(\w+)""[^>]*>)([\s\S]*?)(</td>)",
                m =>
                {
                    // ResolveFirCheckDisplayValue already returns markup or encoded text, so it is
                    // inserted without further encoding. The whole cell body is replaced,
                    // discarding any nested template markup, and an unknown key leaves the cell
                    // untouched. An empty result blanks the cell here, unlike Step E.
                    string key = m.Groups[2].Value + "_" + m.Groups[3].Value; // "510_5"
                    if (!sm.AllChecks.TryGetValue(key, out var chk)) return m.Value;
                    string valueText = ResolveFirCheckDisplayValue(chk,fir);
                    return m.Groups[1].Value + valueText + m.Groups[5].Value;
                }, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // ---------------------------------------------------------------
            // Step E: Replace Check Values in non-radio spans (<span id="Check_{SId}_{CId}">)
            // Only targets standard text/dropdown spans (excludes those having data-chk)
            // ---------------------------------------------------------------
            html = Regex.Replace(html,
                @"(<span[^>]*\bid=""Check_(\d+)_(\w+)""(?![^>]*data-chk)[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    // Because \w also matches underscores, label spans (Check_510_1_label) and
                    // row/column spans (Check_696_R1_C2) match this pattern too. Their keys,
                    // "510_1_label" and "696_R1_C2", miss AllChecks unless a check Id has that
                    // shape, so labels keep Step B's text and row/column spans are left for Step
                    // H.
                    string key = m.Groups[2].Value + "_" + m.Groups[3].Value; // "510_5"
                    if (!sm.AllChecks.TryGetValue(key, out var chk)) return m.Value;
                    // Use the same display-value resolver as the table cells (step D)
                    string valueText = ResolveFirCheckDisplayValue(chk, fir);
                    // An empty result, such as a null Value or an empty file path, keeps the
                    // span's template text instead of blanking it.
                    if (!string.IsNullOrWhiteSpace(valueText))
                        return m.Groups[1].Value + valueText + m.Groups[5].Value;
                    return m.Value; // already a display name or nothing to improve
                }, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // ---------------------------------------------------------------
            // Step F: Hydrate top-level FIR header and detail fields
            // ---------------------------------------------------------------
            var details = fir.Details;

            // The ConfigChecks JSON is parsed again here for the description, independently of the
            // parses in ExportFirPDFAsync and BuildFirSectionMap.
            JToken configChecks = null;
            if (!string.IsNullOrWhiteSpace(details.ConfigChecks))
            {
                try { configChecks = JToken.Parse(details.ConfigChecks); } catch { }
            }
            string configFirDescription = GetDescriptionFromChecksInternal(configChecks);

            // Specific IDs in FIR.html template
            html = SetElementText(html, "hdr-rig",                    details.SiteName ?? string.Empty);
            // The report number prefers Uid over FirUid, the reverse of Fir_UID below. Date and
            // time prefer the stored text, then the timestamp formatted in timeZone, then empty.
            // SetElementText encodes every value.
            html = SetElementText(html, "hdr-report-no",              details.Uid ?? details.FirUid ?? string.Empty);
            html = SetElementText(html, "hdr-date-of-accident",       details.FirDate ?? FormatNullableDate(details.FirTimestamp, timeZone, string.Empty));
            html = SetElementText(html, "hdr-time-of-accident",       details.FirTime ?? FormatNullableTime(details.FirTimestamp, timeZone, string.Empty));
            html = SetElementText(html, "hdr-place-of-accident",      details.SiteName ?? string.Empty);
            // A non-empty description from ConfigChecks wins; otherwise the record's own
            // FirDescription is used.
            html = SetElementText(html, "hdr-incident-description",   string.IsNullOrEmpty(configFirDescription) ? (details.FirDescription ?? string.Empty) : configFirDescription);

            // Same sources as the header fields but under underscore-style ids. Missing values
            // become empty strings here rather than the N/A text used by the {Token} pass.
            html = SetElementText(html, "Fir_UID",                    details.FirUid ?? details.Uid ?? string.Empty);
            html = SetElementText(html, "Fir_Date",                   details.FirDate ?? FormatNullableDate(details.FirTimestamp, timeZone, string.Empty));
            html = SetElementText(html, "Fir_Time",                   details.FirTime ?? FormatNullableTime(details.FirTimestamp, timeZone, string.Empty));
            html = SetElementText(html, "Category_Name",              details.CategoryName ?? string.Empty);
            html = SetElementText(html, "Site_Name",                  details.SiteName ?? string.Empty);
            html = SetElementText(html, "Reported_By",                details.ReportedBy ?? string.Empty);
            html = SetElementText(html, "Status_Name",                details.StatusName ?? string.Empty);
            html = SetElementText(html, "Fir_Description",            string.IsNullOrEmpty(configFirDescription) ? (details.FirDescription ?? string.Empty) : configFirDescription);
            html = SetElementText(html, "Organisation_Name",          details.OrganisationName ?? string.Empty);

            // ---------------------------------------------------------------
            // Step G: Populate dynamic table row placeholders for Section Tables
            // ---------------------------------------------------------------
            html = GenerateFirDynamicTableRows(html, sm, fir);

            // ---------------------------------------------------------------
            // Step H: Inject rows for custom Table Sections (e.g. Section 696)
            // Processes cells marked with Check_{sectionId}_R{row}_C{col}
            // ---------------------------------------------------------------
            html = InjectFirTableRows(html, sm);

            // ---------------------------------------------------------------
            // Step I: Hydrate Section-Level Attachments and pre-format images
            // ---------------------------------------------------------------
            html = HydrateSectionFiles(html, sm);

            // ---------------------------------------------------------------
            // Step J: Cleanup any leftover values
            // ---------------------------------------------------------------
            html = CleanupPlaceholders(html);
            // Both cleanups run after all hydration. CleanupPlaceholders strips the ph class from
            // every element, filled or not. This pass then removes any {Name} token still present,
            // including the token inside an unused <!--{TABLE_ROWS_N}--> comment, which leaves an
            // empty comment.
            html = CleanupUnreplacedPlaceholders(html);

            // Returns the fully hydrated HTML that ExportFirPDFAsync writes to the temp file.
            return html;
        }
        /// <summary>
        /// Expands &lt;!--{TABLE_ROWS_N}--&gt; markers for sections flagged IsSectionTable into one
        /// &lt;tr&gt; per stored row. Column types come from
        /// TableConfig.CheckConfiguration.columnsItems, and cell values from the row properties
        /// check_1, check_2 and so on. Values are encoded except file and image cells, which are
        /// built as markup. This must run before CleanupUnreplacedPlaceholders, which would erase
        /// the marker text.
        /// </summary>
        private static string GenerateFirDynamicTableRows(string html, SectionMap sm, FirExportDbo fir)
        {
            foreach (var kvp in sm.Sections)
            {
                var section = kvp.Value;
                if (!section.IsSectionTable) continue;

                int sId = section.SectionId;
                // The doubled braces are escapes in the interpolated string, so section 510 looks
                // for the literal text <!--{TABLE_ROWS_510}-->. Sections whose marker is absent
                // are skipped.
                string placeholderComment = $"<!--{{TABLE_ROWS_{sId}}}-->";
                if (!html.Contains(placeholderComment)) continue;

                var rows = section.TableRows;
                int rowCount = rows?.Count ?? 0;

                // Get columns configuration from TableConfig CheckConfiguration -> columnsItems
                JArray columnsItems = section.TableConfigRaw?["CheckConfiguration"]?["columnsItems"] as JArray;
                // Without a columnsItems array the table gets 4 columns and no type-specific
                // formatting, so every cell is plain encoded text.
                int expectedTotalCols = columnsItems?.Count ?? 4; // Default to 4 columns

                StringBuilder rowsHtml = new StringBuilder();

                for (int i = 0; i < rowCount; i++)
                {
                    var rowCheck = rows[i];
                    rowsHtml.Append("<tr style=\"page-break-inside:avoid;\">");

                    // Column c reads property "check_c" and takes its type from columnsItems[c -
                    // 1]; the third column, for example, reads check_3 using columnsItems[2]. A
                    // missing property gives an empty cell.
                    for (int c = 1; c <= expectedTotalCols; c++)
                    {
                        string propKey = "check_" + c;
                        string cellValue = rowCheck[propKey]?.ToString() ?? string.Empty;

                        if (columnsItems != null && c <= columnsItems.Count)
                        {
                            var colCfg = columnsItems[c - 1];
                            string colType = colCfg?["type"]?.ToString()?.ToLowerInvariant() ?? string.Empty;
                            if (colType == "date")
                            {
                                // An empty or unparsable date becomes the default N/A text instead
                                // of an empty cell.
                                cellValue = FormatDate(cellValue);
                            }
                            else if (colType == "select" || colType == "radio")
                            {
                                JArray opts = colCfg["options"] as JArray;
                                if (opts != null && !string.IsNullOrWhiteSpace(cellValue))
                                {
                                    // Column options use the lowercase "options" key and are
                                    // matched by OptionId text. An unmatched value is shown as
                                    // stored.
                                    var matched = opts.FirstOrDefault(o => o["OptionId"]?.ToString() == cellValue);
                                    if (matched != null) cellValue = matched["OptionText"]?.ToString() ?? cellValue;
                                }
                            }
                            else if (colType == "module-association")
                            {
                                // A numeric id resolves either to a user name from UserIdNameMap,
                                // when the target module is "Users" (case-insensitive), or to an
                                // AssociatedModules record name. Non-numeric or unmatched ids stay
                                // as stored.
                                bool isUserModule = string.Equals(colCfg["moduleAssociationConfiguration"]?["targetModule"]?.ToString() ?? string.Empty, "Users", StringComparison.OrdinalIgnoreCase);
                                if (!string.IsNullOrWhiteSpace(cellValue))
                                {
                                    if (isUserModule && fir.Details.UserIdNameMap != null)
                                    {
                                        if (int.TryParse(cellValue, out int parsedUserId) && fir.Details.UserIdNameMap.ContainsKey(parsedUserId))
                                            cellValue = fir.Details.UserIdNameMap[parsedUserId];
                                    }
                                    else if (!isUserModule && fir.Details.AssociatedModules != null)
                                    {
                                        if (int.TryParse(cellValue, out int rId))
                                        {
                                            var match = fir.Details.AssociatedModules.FirstOrDefault(a => a.RecordId == rId);
                                            if (match != null && !string.IsNullOrWhiteSpace(match.RecordName))
                                                cellValue = match.RecordName;
                                        }
                                    }
                                }
                            }
                            else if (colType == "file" || colType == "image")
                            {
                                string savedFilePath = cellValue;
                                if (!string.IsNullOrWhiteSpace(savedFilePath))
                                {
                                    string mediaHost = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                                    // Backslashes become forward slashes, so a stored path
                                    // "uploads\a.png" ends the URL with "uploads/a.png". The
                                    // extension test that follows is case-insensitive.
                                    string absoluteUrl = string.Format("{0}{1}", mediaHost, savedFilePath).Replace("\\", "/");
                                    string ext = Path.GetExtension(savedFilePath).ToLower();
                                    if (new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp" }.Contains(ext))
                                    {
                                        // An image cell gets a thumbnail capped at 100 by 80
                                        // pixels, smaller than check-value images, wrapped in a
                                        // link to the full file.
                                        cellValue = $"<a href='{HtmlEncode(absoluteUrl)}' target='_blank'><img src='{HtmlEncode(absoluteUrl)}' style='max-width:100px; max-height:80px; border:1px solid #ccc;'></a>";
                                    }
                                    else
                                    {
                                        cellValue = $"<a href='{HtmlEncode(absoluteUrl)}' target='_blank' style='color:#0056b3; font-size:8pt;'>{HtmlEncode(Path.GetFileName(savedFilePath))}</a>";
                                    }
                                    rowsHtml.Append($"<td>{cellValue}</td>");
                                    // The cell has been appended as markup, so the loop skips the
                                    // encoded append below. An empty file path instead falls
                                    // through to an empty encoded cell.
                                    continue; // Link injected as raw HTML
                                }
                            }
                        }
                        
                        rowsHtml.Append($"<td>{HtmlEncode(cellValue)}</td>");
                    }

                    rowsHtml.Append("</tr>");
                }

                // Fallback row if no data
                if (rowCount == 0)
                {
                    // With no stored rows, a single row of blank cells keeps the table's column
                    // count, for example 4 cells when columnsItems is missing.
                    rowsHtml.Append("<tr><td style=\"min-height:18px;\">&nbsp;</td>");
                    for (int c = 2; c <= expectedTotalCols; c++)
                        rowsHtml.Append("<td>&nbsp;</td>");
                    rowsHtml.Append("</tr>");
                }

                // Every occurrence of the marker receives the same generated rows.
                html = html.Replace(placeholderComment, rowsHtml.ToString());
            }

            return html;
        }
        /// <summary>
        /// Injects real data into table cell spans: Check_{SId}_R{RowNum}_C{ColNum}
        /// </summary>
        private static string InjectFirTableRows(string html, SectionMap sm)
        {
            // Span ids carry a 1-based row and a 1-based column, so Check_696_R2_C3 reads
            // TableRows[1]["check_3"]. An unknown section, or a row beyond the stored count,
            // empties the span and removes its template text. IsSectionTable is not consulted, so
            // any section with stored rows is served.
            return Regex.Replace(html,
                @"(<span[^>]*\bid=""Check_(\d+)_R(\d+)_C(\d+)""[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    int sId = int.Parse(m.Groups[2].Value);
                    int rNum = int.Parse(m.Groups[3].Value) - 1; // 0-indexed position
                    int cNum = int.Parse(m.Groups[4].Value);     // 1-indexed name suffix

                    if (!sm.Sections.TryGetValue(sId, out var section) || section.TableRows == null || rNum >= section.TableRows.Count)
                        return m.Groups[1].Value + m.Groups[6].Value;

                    var rowCheck = section.TableRows[rNum];
                    string propKey = "check_" + cNum;
                    // A missing column property gives an empty span. No per-column formatting
                    // applies here, so dates and option ids appear exactly as stored.
                    string cellValue = rowCheck[propKey]?.ToString() ?? string.Empty;

                    // Stored cell values are plain text, so markup in them is encoded like any other value
                    return m.Groups[1].Value + HtmlEncode(cellValue) + m.Groups[6].Value;
                }, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
        /// <summary>
        /// Resolves the display value for a FIR check JToken (radio, checkbox, select, date, etc.).
        /// </summary>
        private static string ResolveFirCheckDisplayValue(JToken chk, FirExportDbo fir)
        {
            // Produces text ready to insert as HTML. A missing or null Value gives an empty
            // string, which Step D writes into the cell and Step E treats as keeping the template
            // text.
            var valToken = chk["Value"];
            if (valToken == null || valToken.Type == JTokenType.Null)
                return string.Empty;

            string checkType = (chk["Type"]?.ToString() ?? string.Empty).ToLowerInvariant();

            // A native true, 1, or "true" in any case shows "Yes"; any other value shows "No".
            if (checkType == "checkbox")
            {
                return IsFirCheckboxChecked(valToken) ? "Yes" : "No";
            }

            if (checkType == "radio" || checkType == "radiobutton")
            {
                // The value is matched to CheckOptions by OptionId text, so Value 2 with an option
                // {OptionId:2, OptionText:"Yes"} shows "Yes". Without a match the raw value is
                // shown, encoded.
                var options = chk["CheckOptions"] as JArray;
                if (options != null && valToken != null)
                {
                    string valStr = valToken.ToString();
                    foreach (var opt in options)
                    {
                        if (opt["OptionId"]?.ToString() == valStr)
                            return HtmlEncode(opt["OptionText"]?.ToString() ?? valStr);
                    }
                }
                return HtmlEncode(valToken.ToString());
            }

            if (checkType == "select" || checkType == "multiselect")
            {
                // Select values can be stored three ways. An array of option objects has its
                // non-blank texts joined with ", ". A single option object shows its OptionText. A
                // scalar id is looked up in CheckOptions.
                if (valToken.Type == JTokenType.Array)
                {
                    var parts = new List<string>();
                    foreach (var item in (JArray)valToken)
                    {
                        string optText = item["OptionText"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(optText))
                            parts.Add(HtmlEncode(optText));
                    }
                    return string.Join(", ", parts);
                }
                if (valToken.Type == JTokenType.Object)
                {
                    return HtmlEncode(valToken["OptionText"]?.ToString() ?? string.Empty);
                }
                var spOptions = chk["CheckOptions"] as JArray;
                if (spOptions != null && valToken != null)
                {
                    string valStr = valToken.ToString();
                    foreach (var opt in spOptions)
                    {
                        if (opt["OptionId"]?.ToString() == valStr)
                            return HtmlEncode(opt["OptionText"]?.ToString() ?? valStr);
                    }
                }
                // If no options found and Value is a string, just return its encoded form
                return HtmlEncode(valToken.ToString());
            }

            if (checkType == "date")
            {
                // Date, time and datetime values go through the string formatters. Empty or
                // unparsable input gives the default N/A text, except that unparsable time text is
                // returned unchanged.
                return FormatDate(valToken.ToString());
            }
            if (checkType == "time")
            {
                return FormatTime(valToken.ToString());
            }
            if (checkType == "datetime")
            {
                return FormatDateTime(valToken.ToString());
            }
            if (checkType == "module-association")
            {
                if (fir != null && fir.Details != null)
                {
                    // The key here is ModuleAssociationConfiguration under CheckConfiguration,
                    // unlike the lowercase column config in Step G. When no name is found, control
                    // passes the file branch and reaches the final encoded raw value, so an
                    // unknown user id "42" shows "42".
                    bool isUserModule = string.Equals(
                        chk["CheckConfiguration"]?["ModuleAssociationConfiguration"]?["targetModule"]?.ToString() ?? string.Empty,
                        "Users",
                        StringComparison.OrdinalIgnoreCase);

                    string val = valToken.ToString();
                    if (isUserModule && fir.Details.UserIdNameMap != null)
                    {
                        if (int.TryParse(val, out int parsedUserId) && fir.Details.UserIdNameMap.ContainsKey(parsedUserId))
                            return HtmlEncode(fir.Details.UserIdNameMap[parsedUserId]);
                    }
                    else if (!isUserModule && fir.Details.AssociatedModules != null)
                    {
                        if (int.TryParse(val, out int rId))
                        {
                            var match = fir.Details.AssociatedModules.FirstOrDefault(a => a.RecordId == rId);
                            if (match != null && !string.IsNullOrWhiteSpace(match.RecordName))
                                return HtmlEncode(match.RecordName);
                        }
                    }
                }
            }
            if (checkType == "file" || checkType == "image")
            {
                string savedFilePath = valToken.ToString();
                if (!string.IsNullOrWhiteSpace(savedFilePath))
                {
                    string mediaHost = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                    string absoluteUrl = string.Format("{0}{1}", mediaHost, savedFilePath).Replace("\\", "/");
                    string ext = Path.GetExtension(savedFilePath).ToLower();
                    // Inline images are capped at 300 by 350 pixels. Any other file becomes a link
                    // whose text is only the file name.
                    if (new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp" }.Contains(ext))
                    {
                        // Embed inline image with absolute URL
                        return $"<a href='{HtmlEncode(absoluteUrl)}' target='_blank'>" +
                               $"<img src='{HtmlEncode(absoluteUrl)}' style='max-width:300px; max-height:350px; border:1px solid #ccc;'>" +
                               "</a>";
                    }
                    else
                    {
                        // Embed clickable absolute file link
                        return $"<a href='{HtmlEncode(absoluteUrl)}' target='_blank' style='color:#0056b3; text-decoration:underline;'>" + HtmlEncode(Path.GetFileName(savedFilePath)) + "</a>";
                    }
                }
                // An empty file path yields an empty string rather than the N/A text.
                return string.Empty;
            }

            // Any other type, such as text, shows its value encoded; an object or array value
            // shows as its JSON text.
            return HtmlEncode(valToken.ToString());
        }

        /// <summary>
        /// Determines if a FIR check option is selected given the check token and option ID.
        /// </summary>
        private static bool IsFirOptionSelected(JToken chk, string optionId)
        {
            // A missing or null Value never shows a tick for any option.
            var valToken = chk["Value"];
            if (valToken == null || valToken.Type == JTokenType.Null)
                return false;

            string checkType = (chk["Type"]?.ToString() ?? string.Empty).ToLowerInvariant();

            // Radio and select compare the whole Value text with the option id, so Value "2"
            // selects only data-chk option 2.
            if (checkType == "radio" || checkType == "radiobutton" || checkType == "select")
            {
                return valToken.ToString() == optionId;
            }
            else if (checkType == "multiselect" || valToken.Type == JTokenType.Array)
            {
                // For multiselect, or any array value, an option counts as selected when an array
                // item's OptionId text equals the option id.
                var arr = valToken as JArray;
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        if (item["OptionId"]?.ToString() == optionId) return true;
                        if (item.Type == JTokenType.Integer && item.ToString() == optionId) return true;
                    }
                }
            }
            else if (checkType == "checkbox")
            {
                // A checked checkbox ticks only option "1"; every other option id stays blank.
                return IsFirCheckboxChecked(valToken) && optionId == "1";
            }

            return false;
        }

        /// <summary>
        /// Checks if a FIR check value represents a checked boolean/checkbox state.
        /// </summary>
        private static bool IsFirCheckboxChecked(JToken val)
        {
            // Native booleans are read directly. Any other token is compared as text, so 1, "1",
            // "TRUE" and "true" count as checked while "yes" does not.
            if (val == null || val.Type == JTokenType.Null) return false;
            if (val.Type == JTokenType.Boolean) return val.Value<bool>();
            string s = val.ToString();
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static string CleanupPlaceholders(string html)
        {
            // Remove "ph" (placeholder) class markers on elements that are no longer empty (i.e. have data)
            // This keeps the "value" CSS class defined in the template but removes the "ph" italic/gray styling.
            return Regex.Replace(html, @"class=""([^""]*)\bph\b([^""]*)""",
                m =>
                {
                    // The text around the matched ph is rejoined, any further ph tokens are
                    // removed, and whitespace is collapsed. So class="value ph" becomes
                    // class="value", while class="ph" leaves nothing and the whole attribute is
                    // removed.
                    string classStr = m.Groups[1].Value + " " + m.Groups[2].Value;
                    classStr = Regex.Replace(classStr, @"\bph\b", string.Empty, RegexOptions.IgnoreCase);
                    classStr = Regex.Replace(classStr, @"\s+", " ").Trim();
                    if(!string.IsNullOrWhiteSpace(classStr)) return "class=\"" + classStr + "\"";
                    return string.Empty;
                }, RegexOptions.IgnoreCase);       }

        /// <summary>
        /// Level 2 Defensive Cleanup: Catches any remaining standalone {PlaceholderName}
        /// tokens that were not explicitly handled by the main replacement logic,
        /// and replaces them with an empty string to prevent template artifacts.
        /// </summary>
        private static string CleanupUnreplacedPlaceholders(string html)
        {
            // Only brace-wrapped identifiers match, such as {FirUID} or {TABLE_ROWS_5}. CSS or
            // script blocks like "{ color: red }" contain spaces or punctuation and are left
            // alone.
            return Regex.Replace(html, @"\{[A-Za-z_][A-Za-z0-9_]*\}", string.Empty);
        }

        /// <summary>
        /// The id is regex-escaped and must match exactly inside double quotes. Every element
        /// carrying it is filled with the encoded text, and null or empty text empties the element.
        /// The inner content ends at the first closing tag of any name.
        /// </summary>
        private static string SetElementText(string html, string elementId, string text)
        {
            // Match any HTML tag that has the exact id attribute and replace its inner text
            string pattern = @"(<[a-z][a-z0-9]*[^>]*\bid=""" + Regex.Escape(elementId) + @"""[^>]*>)([\s\S]*?)(</[a-z][a-z0-9]*>)";
            return Regex.Replace(html, pattern,
                m => m.Groups[1].Value + HtmlEncode(text) + m.Groups[3].Value,
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static string HtmlEncode(string text)
        {
            // Null and empty inputs both give an empty string. WebUtility.HtmlEncode also encodes
            // single quotes, which matters because the generated links use single-quoted
            // attributes.
            return string.IsNullOrEmpty(text) ? string.Empty : WebUtility.HtmlEncode(text);
        }

        // ------ Formatting helpers -----------

        private static string FormatNullableDate(DateTime? date, string timeZone, string fallback)
        {
            if (!date.HasValue) return fallback;
            // The timestamp goes through TimeConverter.LocalTime with the given zone and is
            // printed with the DATE_FORMAT setting. A missing value returns the caller's fallback:
            // N/A for tokens, empty for element fields.
            return TimeConverter.LocalTime(date.Value, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
        }

        private static string FormatNullableDate(DateTime date, string timeZone, string fallback)
        {
            // Lets callers pass a non-nullable DateTime into the same formatting. Such a value is
            // always present, so the fallback never applies.
            return FormatNullableDate(new DateTime?(date), timeZone, fallback);
        }

        private static string FormatNullableTime(DateTime? date, string timeZone, string fallback)
        {
            if (!date.HasValue) return fallback;
            // Uses a fixed 12-hour pattern, so 14:05 prints as "02:05 PM", with the AM/PM
            // designator taken from the current culture.
            return TimeConverter.LocalTime(date.Value, timeZone).ToString("hh:mm tt");
        }

        private static string FormatNullableTime(DateTime date, string timeZone, string fallback)
        {
            return FormatNullableTime(new DateTime?(date), timeZone, fallback);
        }

        private static string FormatDate(string value)
        {
            // DateTime.TryParse reads the input in the current culture. Output uses
            // PTW_PDF_DATE_FORMAT, a different setting from the DATE_FORMAT used for timestamps.
            if (string.IsNullOrEmpty(value) || !DateTime.TryParse(value, out var dt))
                return DefaultNaValue;
            return dt.ToString(ConfigurationManager.AppSettings["PTW_PDF_DATE_FORMAT"]);
        }

        private static string FormatTime(string value)
        {
            if (string.IsNullOrEmpty(value)) return DefaultNaValue;
            DateTime dt;
            // Exact invariant-culture patterns are tried first, so "14:30" matches HH:mm, "2:30
            // PM" matches h:mm tt, and the dotted forms accept "14.30".
            string[] formats = { "HH:mm:ss", "HH:mm", "H:mm:ss", "H:mm", "hh:mm:ss tt", "hh:mm tt", "h:mm:ss tt", "h:mm tt", "HH.mm.ss", "HH.mm" };
            
            if (DateTime.TryParseExact(value, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
            {
                return dt.ToString(ConfigurationManager.AppSettings["PTW_TIME_FORMAT"]);
            }
            
            // Fallback for generic parsing
            if (DateTime.TryParse(value, out dt))
            {
                return dt.ToString(ConfigurationManager.AppSettings["PTW_TIME_FORMAT"]);
            }
            
            // Text that neither parse accepts is returned as it is, not replaced by N/A.
            return value; // Last resort, return as is if neither parses
        }

        private static string FormatDateTime(string value)
        {
            // Full date-time values use DATE_FORMAT; empty or unparsable input gives N/A.
            if (string.IsNullOrEmpty(value) || !DateTime.TryParse(value, out var dt))
                return DefaultNaValue;
            return dt.ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
        }

        /// <summary>
        /// Scans Sections[] in ConfigChecks JSON for a check whose label matches one of
        /// the known incident description labels, and returns its Value.
        /// </summary>
        private static string GetDescriptionFromChecksInternal(JToken checksToken)
        {
            // Sections and their checks are scanned in order, and the Value of the first check
            // whose "Check" label equals one of four description labels, ignoring case, is
            // returned. Failing that, the legacy top-level Description is used. Any other shape,
            // or any exception while reading, yields an empty string.
            if (checksToken == null) return string.Empty;
            try
            {
                // New format: { "Sections": [ { "Checks": [...] } ] }
                var root = checksToken as JObject;
                // A non-object token, such as a JSON array, leaves root null and falls straight
                // through to the empty result.
                if (root != null && root.ContainsKey("Sections"))
                {
                    var sections = root["Sections"] as JArray;
                    if (sections != null)
                    {
                        foreach (var sec in sections)
                        {
                            var checksArr = sec["Checks"] as JArray;
                            if (checksArr == null) continue;
                            foreach (var chk in checksArr)
                            {
                                string label = chk["Check"]?.ToString();
                                if (label == null) continue;
                                if (label.Equals("Fir Description",         StringComparison.OrdinalIgnoreCase) ||
                                    label.Equals("Incident description",    StringComparison.OrdinalIgnoreCase) ||
                                    label.Equals("Short Description of Incident", StringComparison.OrdinalIgnoreCase) ||
                                    label.Equals("Description of incident", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The first matching check wins even when its Value is empty,
                                    // and a null Value gives an empty string.
                                    return chk["Value"]?.ToString() ?? string.Empty;
                                }
                            }
                        }
                    }
                }

                // Old format: { "Description": "..." }
                if (root != null && root.ContainsKey("Description"))
                {
                    // Reached when Sections is absent or when no check label matched.
                    return root["Description"]?.ToString() ?? string.Empty;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Replaces the section-level attachment placeholder with embedded images and file links.
        /// </summary>
        private static string HydrateSectionFiles(string html, SectionMap sm)
        {
            // Read on every call, and combined with each stored file path the same way as in the
            // table and check renderers.
            string mediaHost = System.Configuration.ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

            // Handles each section that has attachments and whose id="Section_N" appears in the
            // HTML. Files are split into embeddable images, images whose path ends with a
            // PDF_UNSUPPORTED_IMAGE_TYPES suffix, and all other files. Embeddable images become
            // thumbnails and the rest become a list of links, all inside one bordered Attachments
            // block.
            foreach (var kvp in sm.Sections)
            {
                var section = kvp.Value;
                if (section.SectionFiles != null && section.SectionFiles.Any())
                {
                    string divId = $"id=\"Section_{section.SectionId}\"";
                    if (html.Contains(divId))
                    {
                        StringBuilder filesHtml = new StringBuilder();
                        // The unsupported test is a suffix match on the lowercased path, so
                        // ".heic" catches "photo.HEIC". FileType compares case-insensitively, and
                        // a null FileType counts as a non-image.
                        var imageFiles = section.SectionFiles
                                               .Where(f => f.FileType?.ToLower() == "image" &&
                                                           !PdfUnsupportedImageTypes.Any(ext => f.Value.ToLowerInvariant().EndsWith(ext)))
                                               .ToList();
                        var unsupportedImageFiles = section.SectionFiles
                                                          .Where(f => f.FileType?.ToLower() == "image" &&
                                                                      PdfUnsupportedImageTypes.Any(ext => f.Value.ToLowerInvariant().EndsWith(ext)))
                                                          .ToList();
                        var videoAudioFiles = section.SectionFiles
                                                    .Where(f => f.FileType?.ToLower() != "image")
                                                    .ToList();

                        if (imageFiles.Any() || unsupportedImageFiles.Any() || videoAudioFiles.Any())
                        {
                            filesHtml.Append("<div style='border:2px solid #000; padding:8px; margin-bottom:10px; margin-top:5px; page-break-inside:avoid;'>");
                            filesHtml.Append("<div style='font-weight:bold; margin-bottom:6px; border-bottom:1px solid #eee; padding-bottom:3px;'>Attachments</div>");
                            if (imageFiles.Any())
                            {
                                filesHtml.Append("<div style='overflow:hidden;'>");
                                foreach (var file in imageFiles)
                                {
                                    string absoluteUrl = string.Format("{0}{1}", mediaHost, file.Value).Replace("\\", "/");
                                    // The same encoded URL fills both href and src, and thumbnails
                                    // are capped at 300 by 200 pixels.
                                    filesHtml.AppendFormat("<a href='{0}' target='_blank' style='display:inline-block; margin:5px; border:1px solid #ddd; padding:2px;'><img src='{0}' style='max-width:300px; max-height:200px; height:auto; width:auto;'></a>", HtmlEncode(absoluteUrl));
                                }
                                filesHtml.Append("</div>");
                            }
                            if (unsupportedImageFiles.Any() || videoAudioFiles.Any())
                            {
                                filesHtml.Append("<table style='width:100%; border-collapse:collapse; font-size:8.5pt;'>");
                                var listOfLinks = unsupportedImageFiles.Concat(videoAudioFiles);
                                foreach (var file in listOfLinks)
                                {
                                    string absoluteUrl = string.Format("{0}{1}", mediaHost, file.Value).Replace("\\", "/");
                                    string displayName = GetDisplayFileName(absoluteUrl);
                                    // Video and audio entries get a leading play or speaker
                                    // symbol. The displayed name is the shortened file name from
                                    // GetDisplayFileName, encoded.
                                    if (file.FileType?.ToLower() == "video") displayName = "▶ " + displayName;
                                    if (file.FileType?.ToLower() == "audio") displayName = "🔊 " + displayName;
                                    filesHtml.AppendFormat("<tr><td style='padding:4px 0; border-top:1px dashed #eee;'><a href='{0}' target='_blank' style='color:#0056b3;'>{1}</a></td></tr>", HtmlEncode(absoluteUrl), HtmlEncode(displayName));
                                }
                                filesHtml.Append("</table>");
                            }
                            filesHtml.Append("</div>");
                            
                            // Insert right after the first closing </table> tag following the section element
                            int insertPos = html.IndexOf(divId, System.StringComparison.OrdinalIgnoreCase);
                            // The block is placed after the first </table> that follows the
                            // section's id, so it lands below the table that contains or follows
                            // the section header; the 8 is the length of "</table>". If no closing
                            // table follows, the section's attachments are not inserted.
                            int closingTablePos = html.IndexOf("</table>", insertPos, System.StringComparison.OrdinalIgnoreCase);
                            if (closingTablePos >= 0)
                            {
                                html = html.Substring(0, closingTablePos + 8) + filesHtml.ToString() + html.Substring(closingTablePos + 8);
                            }
                        }
                    }
                }
            }
            return html;
        }

        private static string GetDisplayFileName(string fileUrl)
        {
            // Path.GetFileName takes the text after the last slash of the URL. Names longer than
            // 45 characters are cut to 42 plus "...", so a 60-character name shows as 45
            // characters.
            string name = Path.GetFileName(fileUrl);
            if (!string.IsNullOrWhiteSpace(name) && name.Length > 45)
            {
                return name.Substring(0, 42) + "...";
            }
            return name;
        }

        // ======================================================================
        // Internal data structures for FIR ConfigChecks parsing
        // ======================================================================

        private class SectionMap
        {
            /// <summary>Section definitions keyed by SectionId.</summary>
            public Dictionary<int, SectionEntry> Sections { get; } = new Dictionary<int, SectionEntry>();

            /// <summary>
            /// Flat global lookup of ALL check JTokens across all sections.
            /// Key format: "sectionId_checkId"  e.g. "510_1"
            /// FIR section checks are global (not per table-row), so this is authoritative.
            /// </summary>
            public Dictionary<string, JToken> AllChecks { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds one parsed Sections[] entry, built only by BuildFirSectionMap. Its lists start
        /// empty and are only ever replaced by non-null lists.
        /// </summary>
        private class SectionEntry
        {
            public int SectionId { get; set; }
            public string SectionName { get; set; }
            /// <summary>
            /// Stored lowercased.
            /// </summary>
            public string SectionType { get; set; }
            public int Rank { get; set; }
            /// <summary>
            /// Gates only the Step G marker expansion; Step H reads TableRows regardless of this
            /// flag.
            /// </summary>
            public bool IsSectionTable { get; set; }

            /// <summary>Raw JToken of this section (contains Checks[], SectionFiles[], TableConfig?).</summary>
            public JToken Raw { get; set; }

            /// <summary>
            /// Step G reads CheckConfiguration.columnsItems from this token to decide each column's
            /// type and options.
            /// </summary>
            public JToken TableConfigRaw { get; set; }
            /// <summary>
            /// Each row is a JSON object with check_1, check_2 and further properties, one per
            /// column, read by both Step G and Step H.
            /// </summary>
            public List<JToken> TableRows { get; set; } = new List<JToken>();

            /// <summary>
            /// For FIR global sections: dict of "checkId" → check JToken.
            /// These are GLOBAL (not per table row).
            /// </summary>
            public Dictionary<string, JToken> Checks { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Includes checks that have no Id, in their JSON order, unlike the keyed dictionaries.
            /// </summary>
            public List<JToken> ChecksOrdered { get; set; } = new List<JToken>();

            /// <summary>Section-level file attachments.</summary>
            public List<FileDetail> SectionFiles { get; set; } = new List<FileDetail>();
        }
    }
}

/*
 * Renders one investigation record to a PDF by filling an HTML template and passing the result to
 * an external PDF generator. ExportInvestigationPDFAsync picks the template: the organisation's
 * folder first, then the shared folder. It replaces the brace-wrapped header tokens and parses the
 * record's ConfigChecks JSON into a SectionMap. HydrateInvestigationSkeleton then runs a fixed
 * chain of regex and string passes. Each pass takes the HTML string, reads the SectionMap and
 * returns new HTML, keyed on element ids, data attributes or comment anchors in the template. The
 * cleanup passes must come last, because they strip the tokens and classes the earlier passes look
 * for. The finished HTML goes to a temporary file, is converted, and the temporary file is
 * deleted.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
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
using System.Threading.Tasks;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// PDF export for Investigation modules.
    ///
    /// Rendering pipeline
    /// ------------------
    /// 1. The HTML template is loaded from the organisation's PDF template folder, falling back
    ///    to the shared templates folder when no organisation-specific template exists.
    ///
    /// 2. Global scalar substitution replaces the <c>{...}</c> header tokens
    ///    (banner, logo, UID, category, site, state, organisation, created date, FIR UID).
    ///
    /// 3. The template is then hydrated from the Investigation's ConfigChecks JSON:
    ///    HDR cells, section names, check labels and values, option tick marks,
    ///    dynamic checkbox groups, dynamic table rows, inline table cells,
    ///    the Module Associations table and section attachments.
    ///
    /// 4. Leftover placeholder classes and tokens are removed and the result is rendered to PDF.
    /// </summary>
    public static class ExportInvestigationsPdfHelper
    {
        /// <summary>
        /// Read once when the type initialises and shared by every export. It fills empty header
        /// fields and replaces date values that are present but cannot be parsed.
        /// </summary>
        private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"] ?? "N/A";

        /// <summary>
        /// Comma-separated list of file suffixes from configuration, trimmed, lowercased, with
        /// empty entries dropped; for example " .HEIC, .tiff ," becomes [".heic", ".tiff"].
        /// HydrateSectionFiles compares each entry as a plain suffix of the lowercased file path. A
        /// missing setting gives an empty array, so every image counts as renderable.
        /// </summary>
        private static readonly string[] PdfUnsupportedImageTypes =
            (ConfigurationManager.AppSettings["PDF_UNSUPPORTED_IMAGE_TYPES"] ?? string.Empty)
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim().ToLowerInvariant())
            .ToArray();

        /// <summary>
        /// HTML numeric character reference for a check mark. It is written as markup, so it must
        /// never pass through HtmlEncode.
        /// </summary>
        private const string TickMark  = "&#10003;";
        /// <summary>
        /// HTML reference for an empty box, drawn for options that are not selected. Like TickMark
        /// it is inserted unencoded.
        /// </summary>
        private const string EmptyMark = "&#9633;";
        /// <summary>
        /// Comment anchor for the Associated Records table. It is replaced by the table, or removed
        /// when there is nothing to list. It must survive until InjectModuleAssociationsTable runs,
        /// because the final brace cleanup would otherwise strip its inner token.
        /// </summary>
        private const string ModuleAssociationsPlaceholder = "<!--{MODULE_ASSOCIATIONS}-->";

        /// <summary>
        /// Writes the PDF to outputAbsoluteFilePath. investigation.InvestigationDetails is
        /// dereferenced at once, so it must not be null. timeZone is handed to TimeConverter for
        /// the created date and the accident date and time. Settings are read on every call, so
        /// configuration changes apply to the next export.
        /// </summary>
        public static async Task ExportInvestigationPDFAsync(
            InvestigationExportDto investigation,
            string organisationBannerRelativePath,
            string organisationName,
            string outputAbsoluteFilePath,
            string timeZone)
        {
            string apiBaseFolder          = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            string exportPdfExecutablePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            // Path.Combine discards the base folder when the configured executable path is already
            // rooted, so either an absolute or a relative setting works.
            string executableToolsAbsPath  = Path.Combine(apiBaseFolder, exportPdfExecutablePath);
            string pdfTemplateRoot         = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
            string templateFileName        = ConfigurationManager.AppSettings["EXPORT_INVESTIGATION_V2_PDF_TEMPLATE"];
            string fallbackTemplateFolder  = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];
            string mediaServerUrl          = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            // The organisation id names a subfolder under the template root. This lets one
            // organisation override the layout without touching the shared template.
            string orgId                   = investigation.InvestigationDetails.OrganisationId.ToString();
            // Example: base "C:\api", root "PdfTemplates", organisation 12 and file "inv.html"
            // give "C:\api\PdfTemplates\12\inv.html".
            string htmlTemplateAbsolutePath = Path.Combine(apiBaseFolder, pdfTemplateRoot, orgId, templateFileName);

            // Only the organisation path is probed. If the shared path is also absent,
            // File.ReadAllText below throws FileNotFoundException and no PDF is written.
            if (!File.Exists(htmlTemplateAbsolutePath))
            {
                htmlTemplateAbsolutePath = Path.Combine(apiBaseFolder, fallbackTemplateFolder, templateFileName);
            }

            string organisationBanner;
            // A banner path produces a clickable image. Otherwise the organisation name is shown
            // as a heading.
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                // The media server URL and the relative path are joined with no separator, so one
                // of them must carry the slash. The encoded URL is reused for both href and src
                // inside single-quoted attributes, and WebUtility.HtmlEncode escapes quotes.
                string fullUrl = HtmlEncode($"{mediaServerUrl}{organisationBannerRelativePath}");
                organisationBanner = $"<a href='{fullUrl}' target='_blank'>" + $"<img src='{fullUrl}' alt='Organisation Banner'></a>";
            }
            else
            {
                // A null or empty organisation name yields an empty heading, because HtmlEncode
                // maps null to an empty string.
                organisationBanner = $"<h2>{HtmlEncode(organisationName)}</h2>";
            }

            var details = investigation.InvestigationDetails;
            // The template is read as UTF-8 and then rewritten in memory by every following step.
            var html    = File.ReadAllText(htmlTemplateAbsolutePath, Encoding.UTF8);

            // ── Section 1: HDR scalar substitution ──────────────────────────────────
            var scalarMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["OrganisationBanner"]    = organisationBanner,
                ["ProductLogo"]           = ConfigurationManager.AppSettings["PRODUCT_LOGO"] ?? string.Empty,
                ["InvestigationUID"]      = HtmlEncode(details.InvestigationUid ?? DefaultNaValue),
                ["CategoryName"]          = HtmlEncode(details.CategoryName     ?? DefaultNaValue),
                ["SiteName"]              = HtmlEncode(details.LocationName     ?? DefaultNaValue),
                ["InvestigationState"]    = HtmlEncode(details.InvestigationState ?? DefaultNaValue),
                ["OrganisationName"]      = HtmlEncode(details.OrganisationName ?? organisationName ?? DefaultNaValue),
                ["CreatedOn"]             = HtmlEncode(FormatNullableDate(details.CreatedOn, timeZone, DefaultNaValue)),
                ["FirUID"]                = HtmlEncode(details.FirUid ?? string.Empty)
            };

            // Each key becomes a literal "{Key}" token. String.Replace is ordinal and
            // case-sensitive, so the template must use exactly this casing, such as {SiteName},
            // even though the dictionary ignores case. ProductLogo is the only value inserted
            // without encoding, so its setting is raw markup. Tokens left unmatched are erased
            // later by CleanupUnreplacedPlaceholders.
            foreach (var kv in scalarMap)
            {
                // A null value empties its token instead of leaving it in place.
                html = html.Replace("{" + kv.Key + "}", kv.Value ?? string.Empty);
            }

            // ── Pass 1: Build SectionMap from the investigation's ConfigChecks JSON ──
            // Sections keep the order of the Sections[] array.
            var sm = BuildInvestigationSectionMap(details.ConfigChecks);

            // ── Pass 2: Placeholder-based hydration ─────────────────────────────────
            var finalHtml = HydrateInvestigationSkeleton(html, sm, investigation, timeZone);

            // ── PDF generation ───────────────────────────────────────────────────────
            var tempHtmlPath = Path.Combine(Path.GetTempPath(), $"investigation_{Guid.NewGuid():N}.html");
            // The Guid "N" format gives 32 hex digits with no dashes, so concurrent exports never
            // share a temporary file.
            File.WriteAllText(tempHtmlPath, finalHtml, Encoding.UTF8);

            try
            {
                // Task.Run runs the generator on a thread-pool thread and awaits it. An empty
                // ContentMetaData list is passed, so the template HTML alone drives the output.
                await Task.Run(() => PdfDocumentGenerator.GeneratePdfByTemplate(
                    executableToolsAbsPath, tempHtmlPath,
                    new List<ContentMetaData>(), outputAbsoluteFilePath));
            }
            finally
            {
                // Runs in finally, so the temporary HTML is removed even when generation throws.
                // The exception still propagates to the caller.
                if (File.Exists(tempHtmlPath)) File.Delete(tempHtmlPath);
            }
        }

        // ══════════════════════════════════════════════════════════════════════════════
        //  SECTION MAP  (built from the Investigation's own ConfigChecks JSON)
        // ══════════════════════════════════════════════════════════════════════════════

        private class SectionMap
        {
            /// <summary>SectionId → SectionEntry (preserves insertion order).</summary>
            public Dictionary<int, SectionEntry> Sections       { get; } = new Dictionary<int, SectionEntry>();
            /// <summary>Check Id → check JToken; for inline check span hydration.</summary>
            public Dictionary<string, JToken>    AllChecks      { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parsed view of one element of the ConfigChecks Sections array. Every later pass reads
        /// from it; none of them changes it.
        /// </summary>
        private class SectionEntry
        {
            public int    SectionId      { get; set; }
            /// <summary>
            /// May be empty, in which case the section-name pass keeps the template's own text for
            /// the cell.
            /// </summary>
            public string SectionName    { get; set; }
            /// <summary>
            /// Stored lowercased, so any comparison against it must use lowercase literals.
            /// </summary>
            public string SectionType    { get; set; }
            public int    Rank           { get; set; }
            /// <summary>
            /// Only sections flagged true get TABLE_ROWS anchor expansion in
            /// GenerateInvestigationDynamicTableRows.
            /// </summary>
            public bool   IsSectionTable { get; set; }
            public JToken Raw            { get; set; }

            // TableConfig is the per-section metadata stored in Sections[].TableConfig.
            public JToken TableConfigRaw { get; set; }

            // For table sections: the rows from TableConfig.Rows. Empty when the section has no saved data.
            public List<JToken>   TableRows    { get; set; } = new List<JToken>();
            /// <summary>
            /// Entries whose Value is blank are dropped while building, so every file here has a
            /// non-empty path.
            /// </summary>
            public List<FileDetail> SectionFiles { get; set; } = new List<FileDetail>();

            // Ordered list of check entries from Checks[]
            public List<JToken> ChecksOrdered { get; set; } = new List<JToken>();

            // Check Id → check token
            public Dictionary<string, JToken> Checks { get; } = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an empty map for blank input, text that does not parse as a JSON object, or a
        /// root with no Sections array. The parse exception is swallowed, so a broken payload still
        /// exports: every id-keyed placeholder keeps its template content and every dynamic
        /// checkbox token is removed.
        /// </summary>
        private static SectionMap BuildInvestigationSectionMap(string configChecksJson)
        {
            var map = new SectionMap();
            // An empty map still lets the hydration passes run. They simply find no sections or
            // checks.
            if (string.IsNullOrWhiteSpace(configChecksJson)) return map;

            JObject root;
            // JObject.Parse also throws when the root is an array or a scalar, which the catch
            // turns into an empty map.
            try   { root = JObject.Parse(configChecksJson); }
            catch (Exception) { return map; }

            var sectionsArr = root["Sections"] as JArray;
            if (sectionsArr == null) return map;

            foreach (JToken sec in sectionsArr)
            {
                // A missing SectionId becomes 0, and 0 marks the section as unusable, so such
                // sections are skipped entirely.
                int secId = sec["SectionId"]?.Value<int>() ?? 0;
                if (secId == 0) continue;

                var entry = new SectionEntry
                {
                    SectionId      = secId,
                    SectionName    = sec["SectionName"]?.ToString()          ?? string.Empty,
                    SectionType    = sec["SectionType"]?.ToString()?.ToLowerInvariant() ?? string.Empty,
                    Rank           = sec["Rank"]?.Value<int>()               ?? 0,
                    IsSectionTable = sec["IsSectionTable"]?.Value<bool>()    ?? false,
                    Raw            = sec
                };

                // TableConfig is kept whole because GenerateInvestigationDynamicTableRows later
                // reads its CheckConfiguration.columnsItems for column types.
                var tc = sec["TableConfig"];
                if (tc != null)
                {
                    entry.TableConfigRaw = tc;
                    // Rows stays an empty list when TableConfig has no Rows array. Row injection
                    // then emits one blank row instead of failing.
                    var rows = tc["Rows"] as JArray;
                    if (rows != null)
                        entry.TableRows = rows.ToList();
                }

                // A missing Checks array is treated as empty, so the section still registers for
                // names, tables and files.
                var checksArr = sec["Checks"] as JArray ?? new JArray();
                foreach (JToken chk in checksArr)
                {
                    // The Id string is the lookup key for every check placeholder. The hydration
                    // passes build keys as "sectionId_checkId", for example "3_17" from
                    // id="Check_3_17", so a check is only reached when its Id has that exact
                    // compound form.
                    string checkId = chk["Id"]?.ToString();
                    if (string.IsNullOrWhiteSpace(checkId)) continue;
                    // A repeated Id overwrites the earlier check. AllChecks spans all sections, so
                    // the last section in the array wins for a shared Id.
                    entry.Checks[checkId] = chk;
                    map.AllChecks[checkId] = chk;
                }
                // Unlike the dictionaries, this list also keeps checks that lack an Id.
                entry.ChecksOrdered = checksArr.ToList();

                var sectionFiles = sec["SectionFiles"] as JArray;
                if (sectionFiles != null)
                {
                    // FileType falls back to an empty string. Such files are not "image", so
                    // HydrateSectionFiles lists them as links.
                    entry.SectionFiles = sectionFiles.Select(f => new FileDetail
                    {
                        Value = f["Value"]?.ToString() ?? string.Empty,
                        FileType = f["FileType"]?.ToString() ?? string.Empty
                    })
                    .Where(f => !string.IsNullOrWhiteSpace(f.Value))
                    .ToList();
                }

                // A later section with the same SectionId replaces the earlier entry.
                map.Sections[secId] = entry;
            }

            return map;
        }

        // ══════════════════════════════════════════════════════════════════════════════
        //  CORE HYDRATION  (placeholder-based, no column logic)
        // ══════════════════════════════════════════════════════════════════════════════

        private static string HydrateInvestigationSkeleton(
            string html, SectionMap sm, InvestigationExportDto investigation, string timeZone)
        {
            // Every pass below reads the same SectionMap and the same record. Only the HTML string
            // changes as it is threaded from one call to the next.
            var details = investigation.InvestigationDetails;

            // ── HDR field substitution ──────────────────────────────────────────
            html = InjectHdrFields(html, details, timeZone);

            // ── Section name substitution ───────────────────────────────────────
            // Replace each section name cell (id=Section_ID) with the text from Sections[]
            html = Regex.Replace(html,
                @"(<(?:td|th|div)(?=[^>]*\bid=""Section_(\d+)"")[^>]*>)([\s\S]*?)(</(?:td|th|div)>)",
                m =>
                {
                    // Group 2 holds the digits of id="Section_N". The lookahead lets the id sit
                    // anywhere among the opening tag's attributes. The lazy body stops at the
                    // first closing td, th or div, and a section missing from the map leaves the
                    // element as it was.
                    int    secId    = int.Parse(m.Groups[2].Value);
                    if (!sm.Sections.TryGetValue(secId, out var section))
                        return m.Value;
                    // The template's placeholder text survives when the JSON gives no name. A
                    // supplied name is encoded before insertion.
                    string label = string.IsNullOrWhiteSpace(section.SectionName) ? m.Groups[3].Value : HtmlEncode(section.SectionName);
                    return m.Groups[1].Value + label + m.Groups[4].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // ── Inline check name + value substitution ──────────────────────────
            // Check name label spans (#Check_SID_CID_label)
            html = Regex.Replace(html,
                @"(<span[^>]*\bid=""Check_(\d+)_(\w+)_label""[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    // \w+ admits letters and underscores, so the key is whatever follows the
                    // section number, for example "3_17" from id="Check_3_17_label".
                    string key = $"{m.Groups[2].Value}_{m.Groups[3].Value}";
                    if (!sm.AllChecks.TryGetValue(key, out var chk))
                        return m.Value;
                    // The label comes from the check's "Check" property. A blank label keeps the
                    // template's default text.
                    string checkName = chk["Check"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(checkName))
                        return m.Groups[1].Value + HtmlEncode(checkName) + m.Groups[5].Value;
                    return m.Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // data-chk spans — radio/multi-select options: <span class="chk ph" data-chk="SECTION_CHECK_OPTION">empty</span>
            html = Regex.Replace(html,
                @"(<span[^>]*\bdata-chk=""(\d+)_(\d+)_(\d+)""[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    // Groups 2–4 split data-chk="S_C_O" into section, check and option; for
                    // example "2_5_3" looks up check "2_5" and asks whether option "3" is
                    // selected.
                    string sectionId = m.Groups[2].Value;
                    string checkId   = m.Groups[3].Value;
                    string optionVal = m.Groups[4].Value;  // this is the option ID, not a count
                    string key       = $"{sectionId}_{checkId}";
                    if (!sm.AllChecks.TryGetValue(key, out var chk))
                        return m.Groups[1].Value + " " + m.Groups[6].Value;

                    // A selected option gets TickMark and an unselected one gets EmptyMark. Either
                    // way, the span's original content is discarded.
                    bool isSelected = IsOptionSelected(chk, optionVal);
                    string markup   = isSelected ? TickMark : EmptyMark;
                    return m.Groups[1].Value + markup + m.Groups[6].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // td#Check_SID_CID — checkbox cells (single td with generic question)
            html = Regex.Replace(html,
                @"(<td[^>]*\bid=""Check_(\d+)_(\w+)""[^>]*>)([\s\S]*?)(</td>)",
                m =>
                {
                    // This pattern also matches label ids such as "Check_3_17_label", but the key
                    // "3_17_label" finds no check, so those cells stay as the label pass left
                    // them.
                    string key   = $"{m.Groups[2].Value}_{m.Groups[3].Value}";
                    if (!sm.AllChecks.TryGetValue(key, out var chk))
                        return m.Value;

                    // The td body is always replaced once the check is found, so an empty resolved
                    // value clears the cell's template text.
                    string value = ResolveCheckDisplayValue(chk, investigation, timeZone);
                    return m.Groups[1].Value + HtmlEncode(value) + m.Groups[5].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // span#Check_SID_CID (non-td version, without data-chk)
            html = Regex.Replace(html,
                @"(<span[^>]*\bid=""Check_(\d+)_(\w+)""(?![^>]*data-chk)[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    // Label spans and table spans such as "Check_7_R2_C3" also fit this pattern.
                    // Their keys ("3_17_label", "7_R2_C3") are not check ids, so they pass through
                    // untouched for their own passes. The negative lookahead rejects a span whose
                    // attributes after the id include data-chk.
                    string key   = $"{m.Groups[2].Value}_{m.Groups[3].Value}";
                    if (!sm.AllChecks.TryGetValue(key, out var chk))
                        return m.Value;

                    // Unlike the td pass, a blank value keeps the span's template content instead
                    // of emptying it.
                    string value = ResolveCheckDisplayValue(chk, investigation, timeZone);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return m.Groups[1].Value + HtmlEncode(value) + m.Groups[5].Value;
                    }

                    return m.Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Standard CSS Checkbox Injection for Investigation
            html = InjectDynamicCheckboxes(html, sm, investigation);

            // ── Dynamic Table Rows injection ──────────────────────────────────────────
            html = GenerateInvestigationDynamicTableRows(html, sm, investigation);

            // ── Table section rows ──────────────────────────────────────────────
            // Inline cell patch for Check_SID_R#_C# spans.
            html = InjectInvestigationTableRows(html, sm);

            // ── Module Associations table ───────────────────────────────────────
            html = InjectModuleAssociationsTable(html, investigation);

            // ── SectionFiles media rendering ────────────────────────────────────
            html = HydrateSectionFiles(html, sm);

            // ── Cleanup unconsumed .ph spans ────────────────────────────────────
            html = CleanupPlaceholders(html);
            // Must stay last. Run any earlier, it would erase the {{DYNAMIC_CHECKBOXES_…}} tokens
            // and the brace tokens inside the TABLE_ROWS and MODULE_ASSOCIATIONS comment anchors
            // before their passes could find them.
            html = CleanupUnreplacedPlaceholders(html);

            return html;
        }

        // ══════════════════════════════════════════════════════════════════════════════
        //  INJECTION HELPERS
        // ══════════════════════════════════════════════════════════════════════════════

        private static string InjectHdrFields(
            string html, InvestigationResponseDto details, string timeZone)
        {
            // Keys are element ids found in the template, not brace tokens. Values are stored raw
            // and encoded in the sweeps below. DateOfAccident feeds both the date cell and the
            // time cell, after time-zone conversion.
            var hdrMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["hdr-report-no"]           = details.InvestigationUid ?? string.Empty,
                ["hdr-date-of-accident"]    = FormatNullableDateOnly(details.DateOfAccident, timeZone),
                ["hdr-time-of-accident"]    = FormatNullableTimeOnly(details.DateOfAccident, timeZone),
                ["hdr-site-name"]           = details.LocationName ?? string.Empty,
                ["hdr-incident-description"] = details.IncidentDescription ?? string.Empty
            };

            // Sweep td cells matching the HDR pattern
            html = Regex.Replace(html,
                @"(<td[^>]*\bid=""(hdr-[^""]+)""[^>]*>)([\s\S]*?)(</td>)",
                m =>
                {
                    // Any hdr- id not in the map, such as an unknown "hdr-weather", is returned
                    // unchanged.
                    string idKey = m.Groups[2].Value;
                    if (hdrMap.TryGetValue(idKey, out var hdrValue))
                        return m.Groups[1].Value + HtmlEncode(hdrValue) + m.Groups[4].Value;
                    // Leaving unknown ids alone lets a template carry hdr- cells that are filled
                    // by some other step or are static.
                    return m.Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Sweep hdr- span values
            html = Regex.Replace(html,
                @"(<span[^>]*\bid=""(hdr-[^""]+)""[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    // Same lookup as the td sweep, so one hdr- id can appear both as a table cell
                    // and as an inline span.
                    string idKey = m.Groups[2].Value;
                    if (hdrMap.TryGetValue(idKey, out var hdrValue))
                        return m.Groups[1].Value + HtmlEncode(hdrValue) + m.Groups[4].Value;
                    return m.Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            return html;
        }

        /// <summary>
        /// Replaces every {{DYNAMIC_CHECKBOXES_S_C[_suffix]}} token. When check "S_C" is not in the
        /// map, the token is removed outright instead of left for cleanup.
        /// </summary>
        private static string InjectDynamicCheckboxes(
            string html, SectionMap sm, InvestigationExportDto investigation)
        {
            return DynamicCheckboxRegex.Replace(html, m =>
            {
                string sectionId = m.Groups[1].Value;
                string checkId = m.Groups[2].Value;
                // An optional group that did not match has an empty Value, so layoutSuffix is ""
                // when the token has no suffix.
                string layoutSuffix = m.Groups[3].Value;
                string key = $"{sectionId}_{checkId}";

                if (!sm.AllChecks.TryGetValue(key, out var chk))
                    return string.Empty;

                // The returned markup holds tick or box references and table tags, so it is
                // inserted without further encoding.
                string checkHtml = BuildCheckboxHtml(chk, investigation, layoutSuffix);
                return checkHtml;
            });
        }

        /// <summary>
        /// Without CheckOptions, the check renders as its encoded display text. With options, every
        /// option becomes an item with a mark and its encoded text, laid out as a column grid or as
        /// one line or stack. An empty string is passed as the time zone because
        /// ResolveCheckDisplayValue takes one.
        /// </summary>
        private static string BuildCheckboxHtml(JToken chk, InvestigationExportDto investigation, string layoutSuffix = "")
        {
            var options = chk["CheckOptions"] as JArray;
            if (options == null || !options.HasValues)
            {
                // Dates and other typed values still go through ResolveCheckDisplayValue, so a
                // date-type check is formatted here as well.
                string value = ResolveCheckDisplayValue(chk, investigation, string.Empty);
                return HtmlEncode(value);
            }

            // Parse column count from layout suffix (e.g. "C2", "C3")
            int columnCount = 0;
            if (!string.IsNullOrEmpty(layoutSuffix) && layoutSuffix.StartsWith("C", StringComparison.OrdinalIgnoreCase))
            {
                // The regex only allows digits after "C". "C1" or "C0" therefore yields a column
                // count below 2 and falls through to the orientation logic.
                int.TryParse(layoutSuffix.Substring(1), out columnCount);
            }

            var items = new List<string>();
            foreach (var opt in options)
            {
                string optId      = opt["OptionId"]?.ToString() ?? string.Empty;
                string optText    = HtmlEncode(opt["OptionText"]?.ToString() ?? string.Empty);
                // Selection is judged per option id through IsOptionSelected, so multi-select
                // arrays can tick several items.
                bool   isSelected = IsOptionSelected(chk, optId);
                string box        = isSelected ? TickMark : EmptyMark;
                items.Add($"{box}&nbsp;{optText}");
            }

            // When an explicit column count is given, build a fixed-width column table.
            // Items fill column-by-column: col 0 gets items 0 … ceil(n/cols)-1,
            // col 1 gets the next ceil(n/cols) items, etc.
            if (columnCount >= 2)
            {
                // Example: 7 items and 3 columns give rows = ceil(7/3) = 3, and the list is padded
                // with 2 empty items to 9.
                int rows      = (int)Math.Ceiling(items.Count / (double)columnCount);
                // Pad to a full grid so every column has the same number of rows
                while (items.Count < rows * columnCount)
                    items.Add(string.Empty);
                // Invariant culture keeps a dot as the decimal separator in CSS; 100/3 becomes
                // "33.33%".
                string colWidth = (Math.Round(100.0 / columnCount, 2)).ToString(CultureInfo.InvariantCulture) + "%";
                var sb = new StringBuilder();
                sb.Append("<table class=\"chk-grid\" style=\"table-layout:fixed;width:100%;\">");
                for (int r = 0; r < rows; r++)
                {
                    sb.Append("<tr>");
                    for (int c = 0; c < columnCount; c++)
                    {
                        // Column-major index. With 3 rows, row 0 shows items 0, 3 and 6, row 1
                        // shows 1, 4 and 7, and row 2 shows 2, 5 and 8, where 7 and 8 are padding.
                        int idx = c * rows + r;
                        string cell = idx < items.Count ? items[idx] : "&nbsp;";
                        // nowrap keeps each mark on the same line as its option text inside the
                        // fixed-width column.
                        sb.Append($"<td style=\"width:{colWidth};padding:1px 6px 1px 0;white-space:nowrap;\">{cell}</td>");
                    }
                    sb.Append("</tr>");
                }
                sb.Append("</table>");
                return sb.ToString();
            }

            // No explicit column count — use the H/V suffix, else the DisplayOrientation setting
            bool vertical;
            // An explicit H or V suffix in the token overrides the check's stored
            // DisplayOrientation.
            if (layoutSuffix.Equals("H", StringComparison.OrdinalIgnoreCase))
                vertical = false;
            else if (layoutSuffix.Equals("V", StringComparison.OrdinalIgnoreCase))
                vertical = true;
            else
            {
                var config = chk["CheckConfiguration"];
                // A missing setting counts as horizontal, and so does any value other than
                // "vertical" in any casing.
                var orient = config?["DisplayOrientation"]?.ToString()?.ToLowerInvariant() ?? "horizontal";
                vertical = (orient == "vertical");
            }

            // Horizontal items are separated by three non-breaking spaces. Vertical items are
            // separated by line breaks.
            if (!vertical)
                return string.Join("&nbsp;&nbsp;&nbsp;", items);
            return string.Join("<br/>", items);
        }

        /// <summary>
        /// For each section that has files and whose Section_N id appears in the HTML, builds an
        /// "Attachments" box. The box holds thumbnails for renderable images and a link list for
        /// everything else, and is spliced in right after the first closing table tag that follows
        /// that id.
        /// </summary>
        private static string HydrateSectionFiles(string html, SectionMap sm)
        {
            string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

            foreach (var kv in sm.Sections)
            {
                var section = kv.Value;
                if (section.SectionFiles != null && section.SectionFiles.Any())
                {
                    // Find the section block id
                    string targetAnchorIdQuery = $"id=\"Section_{section.SectionId}\"";
                    if (html.Contains(targetAnchorIdQuery))
                    {
                        var sec = new StringBuilder();
                        // Files split into three groups. Renderable images are those whose type is
                        // "image" in any casing and whose path ends with none of the configured
                        // suffixes. Images with a configured suffix form the second group.
                        // Everything else, including a null type, goes to docFiles.
                        var supportedImageFiles = section.SectionFiles
                            .Where(f => f.FileType?.ToLower() == "image")
                            .Where(f => !PdfUnsupportedImageTypes.Any(ext => f.Value.ToLowerInvariant().EndsWith(ext)))
                            .ToList();

                        var unsupportedImageFiles = section.SectionFiles
                            .Where(f => f.FileType?.ToLower() == "image")
                            .Where(f => PdfUnsupportedImageTypes.Any(ext => f.Value.ToLowerInvariant().EndsWith(ext)))
                            .ToList();

                        var docFiles = section.SectionFiles
                            .Where(f => f.FileType?.ToLower() != "image")
                            .ToList();

                        if (supportedImageFiles.Any() || unsupportedImageFiles.Any() || docFiles.Any())
                        {
                            sec.Append("<div style='border:2px solid #000; padding:8px; margin-bottom:10px; margin-top:5px; page-break-inside:avoid;'>");
                            sec.Append("<div style='font-weight:bold; margin-bottom:6px; border-bottom:1px solid #eee; padding-bottom:3px;'>Attachments</div>");

                            // Accepted PDF image formats are rendered as images.
                            if (supportedImageFiles.Any())
                            {
                                sec.Append("<div style='overflow:hidden;'>");
                                foreach (var img in supportedImageFiles)
                                {
                                    // Backslashes become forward slashes before encoding, so
                                    // Windows-style stored paths still form valid URLs.
                                    string recordFilePath = HtmlEncode($"{mediaServerUrl}{img.Value}".Replace("\\", "/"));
                                    sec.AppendFormat("<a href='{0}' target='_blank' style='display:inline-block; margin:5px; border:1px solid #ddd; padding:2px;'><img src='{0}' style='max-width:300px; max-height:200px; height:auto; width:auto;'></a>", recordFilePath);
                                }
                                sec.Append("</div>");
                            }

                            // Unsupported image formats are listed as links for browser viewing.
                            if (unsupportedImageFiles.Any() || docFiles.Any())
                            {
                                sec.Append("<table style='width:100%; border-collapse:collapse; font-size:8.5pt;'>");
                                foreach (var doc in unsupportedImageFiles.Concat(docFiles))
                                {
                                    // The raw path is kept separately because the display name
                                    // must be taken before HTML encoding changes characters such
                                    // as "&".
                                    string rawFilePath    = $"{mediaServerUrl}{doc.Value}".Replace("\\", "/");
                                    string recordFilePath = HtmlEncode(rawFilePath);
                                    string friendlyName   = HtmlEncode(GetDisplayFileName(rawFilePath));
                                    
                                    // Video and audio files go through the document branch and
                                    // differ only by a prefix symbol on their link text.
                                    if (doc.FileType?.ToLower() == "video") friendlyName = $"▶ {friendlyName}";
                                    if (doc.FileType?.ToLower() == "audio") friendlyName = $"🔊 {friendlyName}";

                                    sec.AppendFormat("<tr><td style='padding:4px 0; border-top:1px dashed #eee;'><a href='{0}' target='_blank' style='color:#0056b3;'>{1}</a></td></tr>", recordFilePath, friendlyName);
                                }
                                sec.Append("</table>");
                            }
                            sec.Append("</div>");

                            // Searches from the section's id and takes the first closing table tag
                            // after it, so the Section_N element is expected to sit in or before
                            // the table the box should follow.
                            int tableStartIndex    = html.IndexOf(targetAnchorIdQuery, StringComparison.OrdinalIgnoreCase);
                            int tableEndCloseIndex = html.IndexOf("</table>", tableStartIndex, StringComparison.OrdinalIgnoreCase);
                            if (tableEndCloseIndex >= 0)
                            {
                                // 8 is the length of "</table>". Example: a tag found at index 500
                                // puts the box at index 508, directly after it. When no closing
                                // table tag follows, the box is silently dropped.
                                html = html.Substring(0, tableEndCloseIndex + 8) + sec.ToString() + html.Substring(tableEndCloseIndex + 8);
                            }
                        }
                    }
                }
            }

            return html;
        }

        /// <summary>
        /// Path.GetFileName accepts forward slashes, so it takes the last segment of the URL.
        /// Example: a 50-character name becomes its first 42 characters plus "...", 45 characters
        /// in all. Names of 45 characters or fewer are returned as they are.
        /// </summary>
        private static string GetDisplayFileName(string fileUrl)
        {
            string baseName = Path.GetFileName(fileUrl);
            return !string.IsNullOrWhiteSpace(baseName) && baseName.Length > 45 ? baseName.Substring(0, 42) + "..." : baseName;
        }

        private static string InjectModuleAssociationsTable(
            string html, InvestigationExportDto investigation)
        {
            // Templates without the anchor skip all work and are returned unchanged.
            if (!html.Contains(ModuleAssociationsPlaceholder))
                return html;

            // Records without a module name or a record name are ignored. A null record or null
            // details yields null, which is handled like an empty list.
            var associatedModules = investigation?.InvestigationDetails?.AssociatedModules
                ?.Where(r => !string.IsNullOrWhiteSpace(r.ModuleName) && !string.IsNullOrWhiteSpace(r.RecordName))
                .ToList();

            if (associatedModules == null || associatedModules.Count == 0)
                return html.Replace(ModuleAssociationsPlaceholder, string.Empty);

            // Grouping ignores case and keeps the first casing seen. Records are deduplicated
            // case-insensitively within a group. Example: (Permits, PTW-1), (permits, ptw-1) and
            // (Permits, PTW-2) give one row: "Permits | PTW-1, PTW-2".
            var moduleGroups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in associatedModules)
            {
                if (!moduleGroups.TryGetValue(record.ModuleName, out var records))
                {
                    records = new List<string>();
                    moduleGroups[record.ModuleName] = records;
                }

                if (!records.Contains(record.RecordName, StringComparer.OrdinalIgnoreCase))
                    records.Add(record.RecordName);
            }

            var sb = new StringBuilder();
            sb.AppendLine("<table class=\"frm no-break\">");
            sb.AppendLine("  <tr>");
            sb.AppendLine("    <td class=\"shdr\" colspan=\"2\">Associated Records</td>");
            sb.AppendLine("  </tr>");
            sb.AppendLine("  <tr>");
            sb.AppendLine("    <th style=\"width:30%\">Module</th>");
            sb.AppendLine("    <th style=\"width:70%\">Records</th>");
            sb.AppendLine("  </tr>");

            foreach (var group in moduleGroups)
            {
                string moduleName = HtmlEncode(group.Key);
                // Each record name is encoded separately, then the names are joined with ", ".
                string records    = string.Join(", ", group.Value.Select(HtmlEncode));
                sb.AppendLine("  <tr>");
                sb.AppendLine($"    <td>{moduleName}</td>");
                sb.AppendLine($"    <td>{records}</td>");
                sb.AppendLine("  </tr>");
            }

            sb.AppendLine("</table>");

            // String.Replace fills every copy of the anchor, so a template may show the table in
            // more than one place.
            return html.Replace(ModuleAssociationsPlaceholder, sb.ToString());
        }

        /// <summary>
        /// For each table section, expands the anchor "&lt;!--{TABLE_ROWS_N}--&gt;" into one tr per
        /// saved row. Cells are read from keys check_1 to check_N and formatted by the matching
        /// columnsItems entry. With no rows, one blank row keeps the table's styling.
        /// </summary>
        private static string GenerateInvestigationDynamicTableRows(
            string html, SectionMap sm, InvestigationExportDto investigation)
        {
            foreach (var kv in sm.Sections)
            {
                var section = kv.Value;
                if (!section.IsSectionTable) continue;

                // The doubled braces in the interpolated string produce single literal braces;
                // section 5 gives "<!--{TABLE_ROWS_5}-->".
                string tableAnchor = $"<!--{{TABLE_ROWS_{section.SectionId}}}-->";
                if (!html.Contains(tableAnchor)) continue;

                var rows = section.TableRows;
                int rowCount = rows?.Count ?? 0;

                var columnsItems = section.TableConfigRaw?["CheckConfiguration"]?["columnsItems"] as JArray;
                // When TableConfig has no columnsItems array, four columns are assumed and cells
                // are emitted without type formatting.
                int dynamicCols = columnsItems?.Count ?? 4;

                var sb = new StringBuilder();
                for (int i = 0; i < rowCount; i++)
                {
                    var row = rows[i];
                    sb.Append("<tr style=\"page-break-inside:avoid;\">");
                    for (int c = 1; c <= dynamicCols; c++)
                    {
                        // Column keys are 1-based, so column definition c-1 describes key check_c.
                        string colKey = $"check_{c}";
                        
                        var jToken = row[colKey];
                        // ToString on an array or object token yields its JSON text. Only the
                        // module-association branch reads the token itself rather than this text.
                        string cellValue = jToken != null ? jToken.ToString() : string.Empty;

                        // Check column type for custom rendering
                        if (columnsItems != null && c <= columnsItems.Count)
                        {
                            var colDef = columnsItems[c - 1];
                            var colType = colDef?["type"]?.ToString()?.ToLowerInvariant() ?? string.Empty;

                            if (colType == "date")
                            {
                                // FormatDate returns N/A for text that is not a date, so a
                                // non-date value in a date column is shown as N/A.
                                cellValue = FormatDate(cellValue);
                            }
                            else if (colType == "time")
                            {
                                cellValue = FormatTime(cellValue);
                            }
                            else if (colType == "select" || colType == "radio")
                            {
                                // Column options live under lowercase "options". A stored OptionId
                                // with no match keeps the raw id as the cell text.
                                var options = colDef["options"] as JArray;
                                if (options != null && !string.IsNullOrWhiteSpace(cellValue))
                                {
                                    var match = options.FirstOrDefault(o => o["OptionId"]?.ToString() == cellValue);
                                    if (match != null)
                                    {
                                        cellValue = match["OptionText"]?.ToString() ?? cellValue;
                                    }
                                }
                            }
                            else if (colType == "module-association")
                            {
                                string targetModule = colDef["moduleAssociationConfiguration"]?["targetModule"]?.ToString();
                                // The raw token is passed so that an array of ids can be resolved
                                // to several names.
                                cellValue = ResolveModuleAssociationCellValue(jToken, investigation?.InvestigationDetails?.AssociatedModules, targetModule, investigation?.InvestigationDetails?.UserIdNameMap);
                            }
                            else if (colType == "file" || colType == "image")
                            {
                                // Handle file and image uploads with clickable thumbnails
                                string mediaFilePath = cellValue;
                                if (!string.IsNullOrWhiteSpace(mediaFilePath))
                                {
                                    string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                                    string fullMediaUrl = HtmlEncode($"{mediaServerUrl}{mediaFilePath}".Replace("\\", "/"));
                                    string ext = Path.GetExtension(mediaFilePath).ToLower();
                                    
                                    // The thumbnail extension list is fixed here and does not
                                    // consult PdfUnsupportedImageTypes. Other files in file or
                                    // image columns render as a file-name link.
                                    if (new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp" }.Contains(ext))
                                    {
                                        cellValue = $"<a href='{fullMediaUrl}' target='_blank'><img src='{fullMediaUrl}' style='max-width:100px; max-height:80px; border:1px solid #ccc;'></a>";
                                    }
                                    else
                                    {
                                        cellValue = $"<a href='{fullMediaUrl}' target='_blank' style='color:#0056b3; font-size:8pt;'>{HtmlEncode(Path.GetFileName(mediaFilePath))}</a>";
                                    }
                                    
                                    // The media markup is already built and its URL encoded, so
                                    // the cell is appended directly and the generic encoding below
                                    // is skipped.
                                    sb.Append($"<td>{cellValue}</td>");
                                    continue; // Skip standard HtmlEncode wrapping
                                }
                            }
                        }

                        // Every other value, including an empty media path, is encoded as plain
                        // text.
                        sb.Append($"<td>{HtmlEncode(cellValue)}</td>");
                    }
                    sb.Append("</tr>");
                }

                // Emit a single blank row when there is no data, keeps styling consistent
                if (rowCount == 0)
                {
                    // The first blank cell plus dynamicCols-1 more gives a full-width row; 4
                    // columns give 4 cells.
                    sb.Append("<tr><td style=\"min-height:18px;\">&nbsp;</td>");
                    for (int c = 2; c <= dynamicCols; c++) sb.Append("<td>&nbsp;</td>");
                    sb.Append("</tr>");
                }

                // The anchor is replaced with the generated rows. Sections without the anchor in
                // the template were skipped earlier.
                html = html.Replace(tableAnchor, sb.ToString());
            }
            return html;
        }

        /// <summary>
        /// Collects integer ids from an array or from a scalar; elements that are not numbers are
        /// skipped. When no id is found, the raw text is returned. For the Users target with a
        /// non-empty name map, each id becomes its mapped name or stays as a number. Otherwise each
        /// id becomes the first associated record with that RecordId and a non-blank RecordName, or
        /// stays as a number.
        /// </summary>
        private static string ResolveModuleAssociationCellValue(JToken rawCell, List<AssociatedModuleRecordDto> assocModules, string targetModule = null, Dictionary<int, string> userIdNameMap = null)
        {
            if (rawCell == null || rawCell.Type == JTokenType.Null) return string.Empty;

            var ids = new List<int>();
            if (rawCell.Type == JTokenType.Array)
            {
                foreach (var item in (JArray)rawCell)
                {
                    if (int.TryParse(item.ToString(), out int id))
                        ids.Add(id);
                }
            }
            else
            {
                if (int.TryParse(rawCell.ToString(), out int id))
                    ids.Add(id);
            }

            // Example: a stored value of "pending" yields no ids, so "pending" is shown unchanged.
            if (ids.Count == 0)
                return rawCell.ToString();

            // Check targetModule to decide how to resolve names
            if (string.Equals(targetModule, "Users", StringComparison.OrdinalIgnoreCase) &&
                userIdNameMap != null && userIdNameMap.Count > 0)
            {
                // Example: ids [12, 40] with a map holding only 12 give "<name of 12>, 40".
                var userNames = ids.Select(id => userIdNameMap.TryGetValue(id, out var name) ? name : id.ToString()).ToList();
                return string.Join(", ", userNames);
            }

            // Default to associated record resolution
            if (assocModules == null || assocModules.Count == 0)
                return string.Join(", ", ids);

            var names = ids.Select(id =>
            {
                var match = assocModules.FirstOrDefault(a => a.RecordId == id);
                return match != null && !string.IsNullOrWhiteSpace(match.RecordName) ? match.RecordName : id.ToString();
            }).ToList();

            return string.Join(", ", names);
        }

        /// <summary>
        /// Fills spans such as id="Check_7_R2_C3" from section 7, TableRows[1]["check_3"]. The R
        /// number is 1-based. Unlike dynamic rows, values are inserted encoded but unformatted,
        /// with no date, option or media handling.
        /// </summary>
        private static string InjectInvestigationTableRows(string html, SectionMap sm)
        {
            // Inline per-span patch — Check_SID_R#_C# takes row # (1-based) and column check_# from the section's TableRows.
            return Regex.Replace(html,
                @"(<span[^>]*\bid=""Check_(\d+)_R(\d+)_C(\d+)""[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    int colPos = int.Parse(m.Groups[2].Value);
                    int rowPos = int.Parse(m.Groups[3].Value) - 1;
                    int cNum   = int.Parse(m.Groups[4].Value);

                    if (!sm.Sections.TryGetValue(colPos, out var section) || section.TableRows == null || rowPos >= section.TableRows.Count)
                        return m.Groups[1].Value + m.Groups[6].Value;

                    var trow = section.TableRows[rowPos];
                    string value = trow[$"check_{cNum}"]?.ToString() ?? string.Empty;

                    return m.Groups[1].Value + HtmlEncode(value) + m.Groups[6].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        // ══════════════════════════════════════════════════════════════════════════════
        //  VALUE RESOLUTION HELPERS
        // ══════════════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Resolves the display text for a check token using Value, Type, and CheckOptions.
        /// Priority: Value (simple string / radio option match) → CheckOptions lookup → raw Value.
        /// </summary>
        private static string ResolveCheckDisplayValue(JToken chk, InvestigationExportDto investigation, string timeZone)
        {
            // A missing or null Value resolves to an empty string. The td pass then clears its
            // cell, and the span pass keeps its template text.
            var cv = chk["Value"];
            if (cv == null || cv.Type == JTokenType.Null) return string.Empty;

            string checkType = chk["Type"]?.ToString()?.ToLowerInvariant() ?? string.Empty;

            if (checkType == "checkbox")
            {
                // Checkbox values become "Yes" or "No" through IsCheckboxChecked, so "1", true and
                // "TRUE" all read as Yes.
                return IsCheckboxChecked(cv) ? "Yes" : "No";
            }

            if (checkType == "radio" || checkType == "radiobutton")
            {
                // For radio, Value holds the selected option ID → map to text
                var options = chk["CheckOptions"] as JArray;
                if (options != null)
                {
                    // Radio Value holds an option id. It is compared as a string, so 3 and "3"
                    // both match OptionId "3". With no match, the id itself is shown.
                    string cvStr = cv.ToString();
                    foreach (var opt in options)
                    {
                        if (opt["OptionId"]?.ToString() == cvStr)
                            return opt["OptionText"]?.ToString() ?? cvStr;
                    }
                }
                return cv.ToString();
            }

            if (checkType == "select" || checkType == "multiselect")
            {
                // If Value is a JSON object with OptionText/OptionId
                if (cv.Type == JTokenType.Object)
                    return cv["OptionText"]?.ToString() ?? string.Empty;

                // If Value is an array (multi-select)
                if (cv.Type == JTokenType.Array)
                {
                    var parts = new List<string>();
                    foreach (var item in (JArray)cv)
                    {
                        // Array items may be option objects or bare strings. Blank entries are
                        // skipped, and the rest are joined with ", ".
                        if (item.Type == JTokenType.Object)
                        {
                            string text = item["OptionText"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(text)) parts.Add(text);
                        }
                        else
                        {
                            string v = item.ToString();
                            if (!string.IsNullOrWhiteSpace(v)) parts.Add(v);
                        }
                    }
                    return string.Join(", ", parts);
                }

                // If Value is a scalar option ID
                var opts = chk["CheckOptions"] as JArray;
                if (opts != null)
                {
                    string cvStr = cv.ToString();
                    foreach (var opt in opts)
                    {
                        if (opt["OptionId"]?.ToString() == cvStr)
                            return opt["OptionText"]?.ToString() ?? cvStr;
                    }
                }
                return cv.ToString();
            }

            // Dates, times and datetimes are parsed from text and reformatted with configured
            // formats. Time-zone conversion is not applied to them.
            if (checkType == "date")
                return FormatDate(cv.ToString());

            if (checkType == "time")
                return FormatTime(cv.ToString());

            if (checkType == "datetime")
                return FormatDateTime(cv.ToString());

            if (checkType == "module-association")
            {
                string targetModule = chk["CheckConfiguration"]?["ModuleAssociationConfiguration"]?["targetModule"]?.ToString();
                return ResolveModuleAssociationCellValue(cv, investigation?.InvestigationDetails?.AssociatedModules, targetModule, investigation?.InvestigationDetails?.UserIdNameMap);
            }

            // Unknown or missing types show the value's text. For objects or arrays this is their
            // JSON text.
            return cv.ToString();
        }

        /// <summary>
        /// Determines whether a particular CheckOption should render as checked (✔) given the current Value.
        ///
        /// Cases:
        ///   1. Value is a scalar string/number matching optionId exactly
        ///   2. Value is a JSON object {OptionId, OptionText} whose OptionId matches (select)
        ///   3. Value is a JSON array whose elements match optionId or optionText (multiselect)
        ///   4. Any other Value on a checkbox is checked for option "1"
        /// </summary>
        private static bool IsOptionSelected(JToken chk, string optionId)
        {
            var cv = chk["Value"];
            if (cv == null || cv.Type == JTokenType.Null) return false;

            string checkType = chk["Type"]?.ToString()?.ToLowerInvariant() ?? string.Empty;

            // Scalar
            if (cv.Type == JTokenType.String || cv.Type == JTokenType.Integer)
            {
                // The comparison is ordinal and case-sensitive, so "3" matches OptionId "3" but "
                // 3" does not.
                return cv.ToString() == optionId;   // match by OptionId only (scalar stored form is always OptionId)
            }
            if (cv.Type == JTokenType.Float)
            {
                return cv.ToString() == optionId;
            }

            // Object {OptionId, OptionText}
            if (cv.Type == JTokenType.Object)
            {
                return cv["OptionId"]?.ToString() == optionId;
            }

            // Array — match any element by OptionId or OptionText
            if (cv.Type == JTokenType.Array)
            {
                // textMatch lets array entries that store the option's text instead of its id
                // still tick it. Example: options [{OptionId:"4", OptionText:"Fall"}] and Value
                // ["Fall"] tick option 4.
                string textMatch = null;
                var options = chk["CheckOptions"] as JArray;
                if (options != null)
                    textMatch = options.FirstOrDefault(o => o["OptionId"]?.ToString() == optionId)?["OptionText"]?.ToString();

                foreach (var item in (JArray)cv)
                {
                    if (item.Type == JTokenType.Object)
                    {
                        if (item["OptionId"]?.ToString() == optionId) return true;
                    }
                    else
                    {
                        string val = item.ToString();
                        if (val == optionId) return true;
                        if (textMatch != null && val == textMatch) return true;
                    }
                }
                return false;
            }

            // Checkbox boolean / number
            if (checkType == "checkbox")
            {
                // Boolean Values reach this point because the scalar branches cover only strings
                // and numbers. A checked checkbox ticks only option "1".
                return IsCheckboxChecked(cv) && optionId == "1";
            }

            return false;
        }

        /// <summary>
        /// True for a JSON true, and for values whose text is "1" or "true" in any casing. An
        /// integer 1 counts, but 2 does not.
        /// </summary>
        private static bool IsCheckboxChecked(JToken val)
        {
            if (val == null || val.Type == JTokenType.Null) return false;
            if (val.Type == JTokenType.Boolean) return val.Value<bool>();
            string s = val.ToString();
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        // ══════════════════════════════════════════════════════════════════════════════
        //  GENERIC UTILITY HELPERS
        // ══════════════════════════════════════════════════════════════════════════════

        private static string HtmlEncode(string text)
        {
            // Maps null or empty input to an empty string, so callers can pass nullable values
            // directly. Other text goes through WebUtility.HtmlEncode.
            return string.IsNullOrEmpty(text) ? string.Empty : WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Strips the static "ph" class from class attributes after hydration so that
        /// the residual placeholder styling does not bleed into rendered values.
        /// Case-insensitive; also collapses stray spaces and drops an attribute left empty.
        /// </summary>
        private static string CleanupPlaceholders(string html)
        {
            // Example: class="chk ph bold" becomes class="chk bold". A class attribute holding
            // only "ph" is removed entirely, and the space that preceded it stays.
            return Regex.Replace(html,
                @"class=""([^""]*)\bph\b([^""]*)""",
                m =>
                {
                    string cls = (m.Groups[1].Value + " " + m.Groups[2].Value);
                    cls = System.Text.RegularExpressions.Regex.Replace(cls, @"\bph\b", string.Empty, RegexOptions.IgnoreCase);
                    cls = System.Text.RegularExpressions.Regex.Replace(cls, @"\s+", " ").Trim();
                    return string.IsNullOrWhiteSpace(cls) ? string.Empty : $"class=\"{cls}\"";
                },
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Erases any remaining {Name} or {{Name}} token whose name is a letter or underscore
        /// followed by letters, digits or underscores. Injected values are not exempt, so a check
        /// value of "{Draft}" disappears from the output too. CSS such as "{color:red}" does not
        /// match, because the colon breaks the name.
        /// </summary>
        private static string CleanupUnreplacedPlaceholders(string html)
        {
            return Regex.Replace(html,
                @"\{\{[A-Za-z_][A-Za-z0-9_]*\}\}|\{[A-Za-z_][A-Za-z0-9_]*\}",
                string.Empty);
        }

        private static string FormatNullableDate(DateTime? date, string timeZone, string fallback)
        {
            if (!date.HasValue) return fallback;
            // When DATE_FORMAT is not set, ToString(null) falls back to the general date and time
            // format of the current culture.
            return TimeConverter.LocalTime(date.Value, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
        }

        private static string FormatNullableDate(DateTime date, string timeZone, string fallback)
        {
            // Lets a non-nullable date use the same path, which is never null and so never returns
            // the fallback.
            return FormatNullableDate((DateTime?)date, timeZone, fallback);
        }

        private static string FormatNullableDateOnly(DateTime? date, string timeZone)
        {
            if (!date.HasValue) return string.Empty;
            // A blank time zone skips conversion and formats the stored value as it is.
            var dt = string.IsNullOrWhiteSpace(timeZone) ? date.Value : TimeConverter.LocalTime(date.Value, timeZone);
            // The format falls back from PTW_PDF_DATE_FORMAT to DATE_FORMAT and then to
            // "dd-MMM-yyyy".
            return dt.ToString(ConfigurationManager.AppSettings["PTW_PDF_DATE_FORMAT"] ?? ConfigurationManager.AppSettings["DATE_FORMAT"] ?? "dd-MMM-yyyy");
        }

        private static string FormatNullableTimeOnly(DateTime? date, string timeZone)
        {
            if (!date.HasValue) return string.Empty;
            var dt = string.IsNullOrWhiteSpace(timeZone) ? date.Value : TimeConverter.LocalTime(date.Value, timeZone);
            // PTW_TIME_FORMAT falls back to 24-hour "HH:mm".
            return dt.ToString(ConfigurationManager.AppSettings["PTW_TIME_FORMAT"] ?? "HH:mm");
        }

        private static string FormatDate(string value)
        {
            // Empty input gives an empty string, and text that cannot be parsed gives the N/A
            // value. Parsing uses the current culture. A missing PTW_PDF_DATE_FORMAT means the
            // general format.
            if (string.IsNullOrEmpty(value) || !DateTime.TryParse(value, out var dt)) return string.IsNullOrEmpty(value) ? string.Empty : DefaultNaValue;
            return dt.ToString(ConfigurationManager.AppSettings["PTW_PDF_DATE_FORMAT"]);
        }

        private static string FormatTime(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            string[] formats = {
                "HH:mm:ss", "HH:mm", "H:mm:ss", "H:mm",
                "hh:mm:ss tt", "hh:mm tt", "h:mm:ss tt", "h:mm tt",
                "HH.mm.ss", "HH.mm"
            };
            // Exact formats are tried first with the invariant culture; for example "2:30 PM"
            // matches "h:mm tt" and "14.05" matches "HH.mm".
            if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                return dt.ToString(ConfigurationManager.AppSettings["PTW_TIME_FORMAT"]);
            // Text that fits neither the exact formats nor general parsing is returned as it is,
            // unlike FormatDate, which turns it into N/A.
            if (!DateTime.TryParse(value, out dt)) return value;
            return dt.ToString(ConfigurationManager.AppSettings["PTW_TIME_FORMAT"]);
        }

        private static string FormatDateTime(string value)
        {
            // Full date-time values use DATE_FORMAT, the same setting as the header's created
            // date. Empty and unparseable input are handled as in FormatDate.
            if (string.IsNullOrEmpty(value) || !DateTime.TryParse(value, out var dt)) return string.IsNullOrEmpty(value) ? string.Empty : DefaultNaValue;
            return dt.ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
        }

        // Dynamic Checkbox regex: {{DYNAMIC_CHECKBOXES_SectionId_CheckId}} with optional _H / _V (direction) or _C# (column count)
        private static readonly Regex DynamicCheckboxRegex = new Regex(
            @"\{\{DYNAMIC_CHECKBOXES_(\d+)_(\d+)(?:_(H|V|C\d+))?\}\}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}

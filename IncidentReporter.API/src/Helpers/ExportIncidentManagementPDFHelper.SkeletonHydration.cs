using static IncidentReporter.API.Helpers.CheckValueProcessor;
namespace IncidentReporter.API.Helpers
{
    using IncidentReporter.DAL.Models;
    using IncidentReporter.DAL.Helpers;
    using NLog;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Linq;
using System.Text.RegularExpressions;

    public partial class ExportIncidentManagementPDFHelper
    {
        private static string HydrateIncidentSkeleton(
            string html,
            IncidentSectionMap sm,
            InvestigationExportDBO investigation,
            string timeZone)
        {
            // ── 1. Section headers  id="Section_{id}" ────────────────────────────
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"(<(?:td|th|div)(?=[^>]*\bid=""Section_(\d+)"")[^>]*>)([\s\S]*?)(</(?:td|th|div)>)",
                m =>
                {
                    // A SectionId too long for an int makes int.Parse throw, and that exception
                    // escapes the whole method. Each match ends at the first closing tag of any of
                    // td, th or div. A section element with a nested div keeps only the text
                    // before that inner close, and the rest stays in place.
                    int sid = int.Parse(m.Groups[2].Value);
                    // An unknown section id, or a blank SectionName below, leaves the template
                    // text as it is.
                    if (!sm.Sections.TryGetValue(sid, out var sec)) return m.Value;
                    var text = string.IsNullOrWhiteSpace(sec.SectionName)
                        ? m.Groups[3].Value
                        : HtmlEncode(sec.SectionName);
                    return m.Groups[1].Value + text + m.Groups[4].Value;
                },
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // ── 2. Inline label spans id="Check_{SectionId}_{CheckId}_label" ────────
            // e.g. id="Check_17_9_label" → look up AllChecks["17_9"]
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"(<span[^>]*\bid=""Check_(\d+)_(\w+)_label""[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    // AllChecks is keyed only by each check's own Id (see
                    // BuildIncidentSectionMap). This lookup succeeds only when a check's Id has
                    // this combined form, e.g. Id "17_9" for id="Check_17_9_label".
                    string key = m.Groups[2].Value + "_" + m.Groups[3].Value; // "{SectionId}_{CheckId}"
                    if (!sm.AllChecks.TryGetValue(key, out var chk)) return m.Value;
                    var labelTxt = chk["Check"]?.ToString();
                    if (string.IsNullOrWhiteSpace(labelTxt)) return m.Value;
                    return m.Groups[1].Value + HtmlEncode(labelTxt) + m.Groups[5].Value;
                },
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // ── 3. Render checkbox spans: data-chk="{SectionId}_{RowIndex}_{OptionId}" ──
            // Inject "&#10003;" if this option is selected, else " ".
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"(<span[^>]*\bdata-chk=""(\d+)_(\d+)_(\d+)""[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    // Extract lookup key and optionId
                    string secId = m.Groups[2].Value;
                    string rIdx  = m.Groups[3].Value;
                    string optId = m.Groups[4].Value;
                    // The key leaves out the option id. Every option span of one question resolves
                    // to the same check, and IsOptionSelected picks the option.
                    string key   = secId + "_" + rIdx;

                    // A missing check blanks the span to a single space, while steps 2 and 3b keep
                    // the template text. A stale mark in the template is therefore never shown for
                    // an unknown key.
                    if (!sm.AllChecks.TryGetValue(key, out var chk)) return m.Groups[1].Value + " " + m.Groups[6].Value;
                    bool isChecked = IsOptionSelected(chk, optId);
                    string replacement = isChecked ? "&#10003;" : " ";
                    return m.Groups[1].Value + replacement + m.Groups[6].Value;
                },
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // ── 3b. Inline check cells id="Check_{SectionId}_{CheckId}" (no row suffix) ──
            // Matches <td> elements, and <span> elements without a data-chk attribute.
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"(<td[^>]*\bid=""Check_(\d+)_(\w+)""[^>]*>)([\s\S]*?)(</td>)",
                m =>
                {
                    // The \w+ group also accepts underscores, so ids such as "Check_17_R1_C2"
                    // match here too. They are left unchanged unless AllChecks has that exact key,
                    // which leaves them for step 6.
                    string key = m.Groups[2].Value + "_" + m.Groups[3].Value;
                    if (!sm.AllChecks.TryGetValue(key, out var chk)) return m.Value;
                    string cellValue = ResolveCheckDisplayValue(chk, sm);
                    return m.Groups[1].Value + HtmlEncode(cellValue) + m.Groups[5].Value;
                },
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The span pass must run after step 3. The lookahead skips spans that carry data-chk,
            // so a checkbox span whose id also starts with Check_ keeps its tick. Label spans
            // ("..._label") also fit this pattern, but step 2 has already filled them.
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"(<span[^>]*\bid=""Check_(\d+)_(\w+)""(?![^>]*data-chk)[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    string key = m.Groups[2].Value + "_" + m.Groups[3].Value;
                    if (!sm.AllChecks.TryGetValue(key, out var chk)) return m.Value;
                    string cellValue = ResolveCheckDisplayValue(chk, sm);
                    if (!string.IsNullOrWhiteSpace(cellValue))
                        return m.Groups[1].Value + HtmlEncode(cellValue) + m.Groups[5].Value;
                    // Here a blank value keeps the template text, while the td pass above writes
                    // the empty value.
                    return m.Value;  // empty string '' → leave placeholder
                },
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // ── 4. Static header elements ────────────────────────────────────────
            html = SetElementText(html, "hdr-rig",        investigation.IncidentDetails?.SiteName ?? string.Empty);
            html = SetElementText(html, "hdr-report-no",  investigation.InvestigationDetails?.InvestigationUid ?? string.Empty);
            // Unlike its neighbours, this line reads IncidentDetails without a null check, so
            // IncidentDetails must be set before this method is called.
            html = SetElementText(html, "hdr-date-of-accident",  TimeConverter.LocalTime(investigation.IncidentDetails.CreatedOn, timeZone).ToString("dd-MMM-yyyy"));
            // CreatedOn is passed as a nullable value, so a missing value gives the fallback, an
            // empty string.
            html = SetElementText(html, "hdr-time-of-accident",  FormatNullableTime(investigation.IncidentDetails?.CreatedOn, timeZone, string.Empty));
            html = SetElementText(html, "hdr-site-name",           investigation.IncidentDetails?.SiteName ?? string.Empty);
            html = SetElementText(html, "hdr-incident-description", investigation.IncidentDetails?.IncidentDescription ?? string.Empty);

            // ── 5. Dynamic table rows ─────────────────────────────────────────────
            html = GenerateIncidentDynamicTableRows(html, sm);

            // ── 6. Injected table sections ────────────────────────────────────────
            html = InjectIncidentTableRows(html, sm);

            // ── 7. Dynamic checkboxes ─────────────────────────────────────────────
            html = HydrateDynamicCheckboxes(html, sm);

            // ── 7b. Dynamic section files images ─────────────────────────────────
            html = HydrateSectionFiles(html, sm);

            // ── 8. Cleanup ────────────────────────────────────────────────────────
            html = CleanupPlaceholders(html);

            return html;
        }

        /// <summary>
        /// Returns true if the given optionId is selected in the check's Value,
        /// according to the check's Type.
        /// </summary>
        private static bool IsOptionSelected(JToken chk, string optionId)
        {
            var val = chk["Value"];
            if (val == null || val.Type == JTokenType.Null) return false;

            // Determine check type from the check's own Type property.
            string checkType = (chk["Type"]?.ToString() ?? string.Empty).ToLowerInvariant();

            // For radio/select: Value is a plain scalar — compare directly.
            if (checkType is "radio" or "radiobutton" or "select")
            {
                // A radio or select value is compared as text, so a number 3 matches option "3"
                // and there is no numeric conversion.
                return val.ToString() == optionId;
            }

            // For multiselect: Value is a JSON array of selected options.
            if (checkType is "multiselect" || val.Type == JTokenType.Array)
            {
                var selectedArr = val as JArray;
                if (selectedArr != null)
                {
                    foreach (var item in selectedArr)
                    {
                        // Both shapes of array item are accepted: an object with an OptionId, or a
                        // bare string. Any other item never matches.
                        if (item.Type == JTokenType.Object && item["OptionId"]?.ToString() == optionId) return true;
                        // Also compare scalar items (some formats store just the op ID)
                        if (item.Type == JTokenType.String && item.ToString() == optionId) return true;
                    }
                }
            }

            // For checkbox: single-option checkboxes have one option, so mark option "1" when checked
            if (checkType is "checkbox")
            {
                // A single checkbox is treated as having one option with id "1". For example,
                // Value "true" ticks the span with data-chk "17_9_1", and every other option id
                // stays blank.
                return IsCheckboxChecked(val) && optionId == "1";
            }

            // A multiselect without a match falls through to here, as does any type not handled
            // above.
            return false;
        }

        /// <summary>
        /// Builds an IncidentSectionMap from the configChecksJson string.
        /// Checks are stored per section and in a flat map keyed by check Id.
        /// </summary>
        private static IncidentSectionMap BuildIncidentSectionMap(string configChecksJson)
        {
            var result = new IncidentSectionMap();
            // Empty, malformed or section-less JSON always gives an empty map, never an exception.
            // A non-integer SectionId, Rank or IsSectionTable below still throws, because only the
            // parse is guarded.
            if (string.IsNullOrWhiteSpace(configChecksJson)) return result;

            JObject root;
            try { root = JObject.Parse(configChecksJson); } catch (Exception) { return result; }

            if (!(root["Sections"] is JArray sections)) return result;

            foreach (var sec in sections)
            {
                int sectionId = sec["SectionId"]?.Value<int>() ?? 0;
                // Sections with a missing or zero SectionId are skipped entirely, so their checks
                // never reach AllChecks.
                if (sectionId == 0) continue;

                var entry = new IncidentSectionEntry
                {
                    SectionId    = sectionId,
                    SectionName  = sec["SectionName"]?.ToString() ?? string.Empty,
                    SectionType  = sec["SectionType"]?.ToString()?.ToLowerInvariant() ?? string.Empty,
                    Rank         = sec["Rank"]?.Value<int>() ?? 0,
                    IsSectionTable = sec["IsSectionTable"]?.Value<bool>() ?? false,
                    Raw          = sec
                };

                // Parse TableConfig
                if (sec["TableConfig"] is JToken tc)
                {
                    entry.TableConfigRaw = tc;
                    if (tc["Rows"] is JArray tableRows)
                        entry.TableRows = tableRows.ToList();
                }

                // Parse Checks
                var checksArr = sec["Checks"] as JArray ?? new JArray();
                foreach (var chk in checksArr)
                {
                    var checkId = chk["Id"]?.ToString();
                    if (string.IsNullOrWhiteSpace(checkId)) continue;
                    // If a check Id repeats, the later check replaces the earlier one. In
                    // AllChecks this holds across sections, so the section that comes later in the
                    // array wins.
                    entry.Checks[checkId] = chk;
                    result.AllChecks[checkId] = chk;
                }
                // ChecksOrdered keeps every check in source order, including those without an Id
                // that the maps skip.
                entry.ChecksOrdered = checksArr.ToList();

                // Parse SectionFiles (section-level uploads stored in the report)
                if (sec["SectionFiles"] is JArray sectionFilesArr)
                {
                    // Files with a blank Value are dropped, so SectionFiles holds only entries
                    // that have content.
                    entry.SectionFiles = sectionFilesArr
                        .Select(f => new FileDetail
                        {
                            Value    = f["Value"]?.ToString() ?? string.Empty,
                            FileType = f["FileType"]?.ToString() ?? string.Empty
                        })
                        .Where(f => !string.IsNullOrWhiteSpace(f.Value))
                        .ToList();
                }

                // A repeated SectionId replaces the earlier section entry.
                result.Sections[sectionId] = entry;
            }

            return result;
        }

        /// <summary>
        /// Replaces each &lt;!--{TABLE_ROWS_{sectionId}}--&gt; marker of a table section
        /// with one row per saved table row, or a single empty row when there are none.
        /// </summary>
        private static string GenerateIncidentDynamicTableRows(string html, IncidentSectionMap sm)
        {
            foreach (var kv in sm.Sections)
            {
                var sec = kv.Value;
                if (!sec.IsSectionTable) continue;

                int sectionId = sec.SectionId;
                string placeholderMarker = $"<!--{{TABLE_ROWS_{sectionId}}}-->";
                // Sections without the marker are skipped, so a table can be placed only where the
                // template provides the marker. string.Replace below fills every copy of the
                // marker.
                if (!html.Contains(placeholderMarker)) continue;

                var tableRows = sec.TableRows;
                int rowCount  = tableRows?.Count ?? 0;

                // Determine column count from TableConfig
                var columnsItems = sec.TableConfigRaw?["CheckConfiguration"]?["columnsItems"] as JArray;
                // Without columnsItems the table falls back to 4 columns, read from the keys
                // check_1 to check_4.
                int colCount     = columnsItems?.Count ?? 4;

                var sb = new System.Text.StringBuilder();

                for (int r = 0; r < rowCount; r++)
                {
                    var rowObj = tableRows[r];

                    sb.Append("<tr style=\"page-break-inside:avoid;\">");
                    // Column keys are 1-based: column c reads "check_{c}", which matches
                    // columnsItems[c - 1].
                    for (int c = 1; c <= colCount; c++)
                    {
                        string key       = $"check_{c}";
                        string cellValue = rowObj[key]?.ToString() ?? string.Empty;

                        if (columnsItems != null && c <= columnsItems.Count)
                        {
                            var ci   = columnsItems[c - 1];
                            string cType = ci?["type"]?.ToString()?.ToLowerInvariant() ?? string.Empty;

                            // Only date, select and radio columns are reformatted. Every other
                            // type is written as its raw text, encoded.
                            if (cType == "date")
                                cellValue = FormatDate(cellValue);
                            else if (cType == "select" || cType == "radio")
                            {
                                // Map OptionId → OptionText for display
                                var opts = ci["options"] as JArray;
                                if (opts != null && !string.IsNullOrWhiteSpace(cellValue))
                                {
                                    var match = opts.FirstOrDefault(o => o["OptionId"]?.ToString() == cellValue);
                                    // An OptionId that is not in the options is shown as the raw
                                    // id.
                                    if (match != null)
                                        cellValue = match["OptionText"]?.ToString() ?? cellValue;
                                }
                            }
                        }

                        sb.Append($"<td>{HtmlEncode(cellValue)}</td>");
                    }
                    sb.Append("</tr>");
                }

                // If no saved rows, write one empty row so the table has structure
                if (rowCount == 0)
                {
                    // With 4 columns this gives one cell with a minimum height plus 3 &nbsp;
                    // cells. The first cell keeps the empty row visible in the PDF.
                    sb.Append("<tr><td style=\"min-height:18px;\">&nbsp;</td>");
                    for (int c = 2; c <= colCount; c++)
                        sb.Append("<td>&nbsp;</td>");
                    sb.Append("</tr>");
                }

                html = html.Replace(placeholderMarker, sb.ToString());
            }

            return html;
        }

        /// <summary>
        /// Fills individual cell spans with id="Check_{SectionId}_R{RowIndex1Based}_C{ColumnIndex}"
        /// from the section's saved table rows.
        /// </summary>
        private static string InjectIncidentTableRows(string html, IncidentSectionMap sm)
        {
            return System.Text.RegularExpressions.Regex.Replace(
                html,
                @"(<span[^>]*\bid=""Check_(\d+)_R(\d+)_C(\d+)""[^>]*>)([\s\S]*?)(</span>)",
                m =>
                {
                    int secId     = int.Parse(m.Groups[2].Value);
                    // The template numbers rows from 1, so R1 reads TableRows[0].
                    int rowIdx    = int.Parse(m.Groups[3].Value) - 1; // convert to 0-based
                    int colIdx    = int.Parse(m.Groups[4].Value);
                    // An unknown section or a row past the saved rows empties the span, so
                    // template text never shows in the PDF.
                    if (!sm.Sections.TryGetValue(secId, out var sec)) return m.Groups[1].Value + m.Groups[6].Value;
                    if (sec.TableRows == null || rowIdx >= sec.TableRows.Count) return m.Groups[1].Value + m.Groups[6].Value;

                    var rowObj  = sec.TableRows[rowIdx];
                    string colKey  = $"check_{colIdx}";
                    // Values are written raw here, with no date or option-text mapping, unlike
                    // GenerateIncidentDynamicTableRows.
                    string cellVal = rowObj[colKey]?.ToString() ?? string.Empty;
                    return m.Groups[1].Value + HtmlEncode(cellVal) + m.Groups[6].Value;
                },
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Converts the raw value of a single check into a display string.
        /// </summary>
        private static string ResolveCheckDisplayValue(JToken chk, IncidentSectionMap sm)
        {
            var checkValue = chk["Value"];
            if (checkValue == null || checkValue.Type == JTokenType.Null) return string.Empty;

            string checkType = (chk["Type"]?.ToString() ?? string.Empty).ToLowerInvariant();

            // ── Checkbox ──────────────────────────────────────────────────────────
            if (checkType == "checkbox")
            {
                // Any value other than true, "true" or "1" reads as "No", including "0", "yes" and
                // empty strings.
                if (!IsCheckboxChecked(checkValue)) return "No";

                return "Yes";
            }

            // ── Radio ─────────────────────────────────────────────────────────────
            if (checkType is "radio" or "radiobutton")
            {
                // Find the matching checkOption text, fall back to raw value
                if (chk["CheckOptions"] is JArray optsArr)
                {
                    string valStr = checkValue.ToString();
                    foreach (var opt in optsArr)
                    {
                        if (opt["OptionId"]?.ToString() == valStr)
                            return opt["OptionText"]?.ToString() ?? valStr;
                    }
                }

                // A radio value with no matching option is shown as the raw id.
                return checkValue.ToString();
            }

            // ── Select or multiselect ─────────────────────────────────────────────
            if (checkType == "select" || checkType == "multiselect")
            {
                // Arrays are checked first, then a single option object,
                // then a lookup of the raw OptionId in CheckOptions.
                if (checkValue.Type == JTokenType.Array)
                {
                    var selectedParts = new System.Collections.Generic.List<string>();
                    foreach (var s in (JArray)checkValue)
                    {
                        string optText = s.Type == JTokenType.Object ? s["OptionText"]?.ToString() : null;
                        // Array items without OptionText are skipped. An array of plain OptionIds
                        // therefore renders as an empty string.
                        if (!string.IsNullOrWhiteSpace(optText)) { selectedParts.Add(optText); continue; }
                    }
                    if (!selectedParts.Any()) return string.Empty;
                    return string.Join(", ", selectedParts);
                }
                else if (checkValue.Type == JTokenType.Object)
                    return checkValue["OptionText"]?.ToString() ?? string.Empty;
                else
                {
                    // CheckOptions fallback — raw OptionId value
                    if (chk["CheckOptions"] is JArray optsArr)
                    {
                        // A scalar select value with no matching option falls through to the final
                        // return and is shown raw.
                        string valStr = checkValue.ToString();
                        foreach (var opt in optsArr)
                        {
                            if (opt["OptionId"]?.ToString() == valStr)
                                return opt["OptionText"]?.ToString() ?? valStr;
                        }
                    }
                }
            }

            // ── Date ──────────────────────────────────────────────────────────────
            if (checkType == "date")
                return FormatDate(checkValue.ToString());

            // ── Time ──────────────────────────────────────────────────────────────
            if (checkType == "time")
                return FormatTime(checkValue.ToString());

            // ── DateTime ──────────────────────────────────────────────────────────
            if (checkType == "datetime")
                return FormatDateTime(checkValue.ToString());

            // ── Default: text, textarea, number, label etc. ───────────────────────
            return checkValue.ToString();
        }

        // ─── Helpers ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Interprets a JSON check Value as a boolean checked state,
        /// handling bool, number (1/0), and string ("1"/"0"/"true") forms.
        /// </summary>
        private static bool IsCheckboxChecked(JToken val)
        {
            if (val == null || val.Type == JTokenType.Null) return false;
            if (val.Type == JTokenType.Boolean) return val.Value<bool>();
            string s = val.ToString();
            // The comparison is case-insensitive, so "True" and "TRUE" also count as checked. A
            // number 1 counts through its text "1".
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes any remaining "ph" placeholder classes.
        /// </summary>
        private static string CleanupPlaceholders(string html)
        {
            // Remove ph class from any element that still has it
            return System.Text.RegularExpressions.Regex.Replace(
                html,
                @"class=""([^""]*)\bph\b([^""]*)""",
                m =>
                {
                    // For example, class="ph big" becomes class="big", and class="ph" loses the
                    // attribute entirely.
                    var after = (m.Groups[1].Value + m.Groups[2].Value).Trim();
                    // Only the attribute text is removed, so the tag keeps a space before its
                    // closing bracket, which HTML accepts.
                    if (string.IsNullOrWhiteSpace(after)) return string.Empty; // no classes left → drop the attribute
                    return "class=\"" + after + "\"";
                },
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>Sets innerHTML of the elements with the given id.</summary>
        private static string SetElementText(string html, string elementId, string text)
        {
            // Match any opening tag that carries this exact id, capturing its full content
            var pattern = @"(<[a-z][a-z0-9]*[^>]*\bid=""" +
                          System.Text.RegularExpressions.Regex.Escape(elementId) +
                          @"""[^>]*>)([\s\S]*?)(</[a-z][a-z0-9]*>)";
            // Every element with this id is filled, not just the first one. The content ends at
            // the first closing tag of any name, so an element holding nested tags is cut at the
            // first inner close.
            return System.Text.RegularExpressions.Regex.Replace(
                html, pattern,
                m => m.Groups[1].Value + HtmlEncode(text) + m.Groups[3].Value,
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Null or empty input always gives an empty string, so callers can pass nulls straight
        /// through.
        /// </summary>
        private static string HtmlEncode(string text) =>
            string.IsNullOrEmpty(text) ? string.Empty :
                System.Net.WebUtility.HtmlEncode(text);

        private static string FormatNullableDate(DateTime? date, string timeZone, string fallback) =>
            date.HasValue
                ? TimeConverter.LocalTime(date.Value, timeZone).ToString(System.Configuration.ConfigurationManager.AppSettings["DATE_FORMAT"])
                : fallback;

        private static string FormatNullableTime(DateTime? date, string timeZone, string fallback) =>
            date.HasValue
                ? TimeConverter.LocalTime(date.Value, timeZone).ToString("hh:mm tt")
                : fallback;

        /// <summary>
        /// Merges two JSON config payloads (investigation + incident) into a single
        /// unified JSON string. All "Sections" arrays are concatenated; if a section
        /// appears in both, the investigation version is kept and the incident checks
        /// it lacks are added to it.
        /// </summary>
        private static string MergeConfigJsons(string investigationConfigJson, string incidentConfigJson)
        {
            var mergedSections = new JObject();
            var allSections    = new JArray();

            // Parse investigation config
            if (!string.IsNullOrWhiteSpace(investigationConfigJson))
            {
                try
                {
                    var invObj = JObject.Parse(investigationConfigJson);
                    if (invObj["Sections"] is JArray invSections)
                    {
                        // Investigation sections are added first. Every lookup below therefore
                        // finds the investigation copy, and its values win.
                        foreach (var s in invSections) allSections.Add(s.DeepClone());
                    }
                }
                catch { /* ignore malformed */ }
            }

            // Parse incident config — sections already present only receive missing checks
            if (!string.IsNullOrWhiteSpace(incidentConfigJson))
            {
                try
                {
                    var incObj = JObject.Parse(incidentConfigJson);
                    if (incObj["Sections"] is JArray incSections)
                    {
                        foreach (var s in incSections)
                        {
                            // An incident section without a SectionId gets 0 here. It merges only
                            // with a section whose SectionId is 0, because a missing id on the
                            // other side reads as null.
                            int sid = s["SectionId"]?.Value<int>() ?? 0;
                            // Find the investigation version if present
                            var existing = allSections.FirstOrDefault(
                                x => x["SectionId"]?.Value<int>() == sid);
                            // Matching uses only SectionId. Section fields other than Checks
                            // always come from the investigation payload.
                            if (existing != null)
                            {
                                // Merge checks: keep investigation checks, ADD incident checks
                                // that are not already present (by check Id within the section)
                                var existingChecks = existing["Checks"] as JArray;
                                if (existingChecks == null)
                                {
                                    existingChecks = new JArray();
                                    existing["Checks"] = existingChecks;
                                }
                                var incCheks = s["Checks"] as JArray;
                                if (incCheks != null)
                                {
                                    foreach (var chk in incCheks)
                                    {
                                        string checkId = chk["Id"]?.ToString();
                                        // Only missing check Ids are added. If an Id exists on
                                        // both sides, the investigation check and its Value are
                                        // kept.
                                        bool alreadyPresent = existingChecks.Any(
                                            c => c["Id"]?.ToString() == checkId);
                                        if (!alreadyPresent)
                                            existingChecks.Add(chk.DeepClone());
                                    }
                                }
                                // The investigation section keeps its Type/SectionType/TableConfig;
                                // only checks are merged.
                            }
                            else
                            {
                                // Incident-only sections are appended after all investigation
                                // sections, so their order follows the merged payload and not
                                // Rank.
                                allSections.Add(s.DeepClone());
                            }
                        }
                    }
                }
                catch { /* ignore malformed */ }
            }

            // If a payload is malformed, that payload contributes nothing. Sections merged before
            // an error inside the incident loop stay in the result.
            mergedSections["Sections"] = allSections;
            return mergedSections.ToString();
        }
    }
}

/*
 * Builds the HTML fragment for one investigation section of the incident PDF export, choosing one
 * of four layouts in a fixed order. The first is a two-column question/answer table for the
 * "Investigation" section when the flag is set. The second hands section names found in
 * SpecialSections to FormatPreventiveActionSection, and the third passes configured section tables
 * to RenderSectionTable. Otherwise the checks are laid out as a grid of at most four per row. Each
 * check's stored Value is turned into display text according to its Type, with DefaultNaValue
 * shown for empty, unmatched or unparseable values. The grid layout then appends the section's
 * files, with images in a thumbnail grid followed by links to the other files.
 */
using static IncidentReporter.API.Helpers.CheckValueProcessor;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

    using IncidentReporter.DAL.Models;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using QRCoder;

    namespace IncidentReporter.API.Helpers
    {
        public partial class ExportIncidentManagementPDFHelper
        {
    /// <summary>
    /// Returns HTML markup as a string. preventiveActionsData and timeZone are read only on the
    /// special-section path. userIdNameMap is read only by module-association checks that target
    /// Users, so callers may leave all three null when those cases do not apply.
    /// </summary>
    private static string FormatSectionContent(InvestigationSection section, bool IsTwoColumnQaEnabled, PreventiveActionSections preventiveActionsData = null, string timeZone = null, Dictionary<int, string> userIdNameMap = null)
    {
        var content = new StringBuilder();
        // This branch runs only when the flag is on and the name equals "Investigation" ignoring
        // case, and it is tested before SpecialSections. With the flag on, that section therefore
        // always uses this layout. A null SectionName falls through to the later checks.
        if (IsTwoColumnQaEnabled && section.SectionName != null && section.SectionName.Equals("Investigation", StringComparison.OrdinalIgnoreCase))
        {
            content.Append("<table class='section-table'>");
            if (section.Checks == null || !section.Checks.Any()) return content.ToString();

            foreach (var c in section.Checks)
            {
                // Every branch below overwrites this default, so it only matters as the value for
                // types that set nothing.
                var derivedValue = DefaultNaValue;
                var value = c.Value?.ToString();

                if (c.Type == "checkbox")
                {
                    // Only the exact string "1" counts as Yes, and null, "true" or anything else
                    // gives No. The grid layout below also accepts "true".
                    derivedValue = c.Value?.ToString() == "1" ? "Yes" : "No";
                }
                else if (string.Equals(c.Type, "radiobutton", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Type, "radio", StringComparison.OrdinalIgnoreCase))
                {
                    // Option lookup compares each OptionId's string form with the stored value, so
                    // a stored value of 3 matches the option whose OptionId is 3. No match or a
                    // blank OptionText shows DefaultNaValue.
                    var selectedText = c.CheckOptions?.FirstOrDefault(o => o.OptionId.ToString() == value)?.OptionText;
                    derivedValue = !string.IsNullOrWhiteSpace(selectedText) ? WebUtility.HtmlEncode(selectedText) : DefaultNaValue;
                }
                else if (c.Type == "dynamicradiobutton")
                {
                    // A blank value or "0" means nothing was selected, so no option lookup is
                    // attempted.
                    if (string.IsNullOrWhiteSpace(c.Value?.ToString()) || c.Value?.ToString() == "0")
                    {
                        derivedValue = DefaultNaValue;
                    }
                    else
                    {
                        // When no option matches, this layout shows DefaultNaValue, while the grid
                        // layout below shows the raw stored value instead.
                        var selectedText = c.CheckOptions?.FirstOrDefault(o => o.OptionId.ToString() == c.Value?.ToString())?.OptionText ?? DefaultNaValue;
                        derivedValue = WebUtility.HtmlEncode(selectedText);
                    }
                }
                else if (c.Type == "multiselect")
                {
                    List<CheckOption> selectedOptions;
                    try
                    {
                        // Value is expected to be a JSON array of CheckOption objects, and a null
                        // Value is read as "[]". Malformed JSON is swallowed and treated as an
                        // empty list. JSON "null" deserializes to null, which the next line also
                        // treats as empty.
                        selectedOptions = JsonConvert.DeserializeObject<List<CheckOption>>(c.Value?.ToString() ?? "[]");
                    }
                    catch
                    {
                        selectedOptions = new List<CheckOption>();
                    }
                    // Option texts are encoded one by one and joined, so two options with texts A
                    // and B render as "A, B".
                    derivedValue = (selectedOptions == null || !selectedOptions.Any()) ? DefaultNaValue : string.Join(", ", selectedOptions.Select(o => WebUtility.HtmlEncode(o.OptionText)));
                }
                else if (string.Equals(c.Type, "select", StringComparison.OrdinalIgnoreCase))
                {
                    // The raw value is mapped to display text first and only then encoded, so the
                    // mapping sees the unencoded string.
                    derivedValue = WebUtility.HtmlEncode(GetSelectDisplayValue(value));
                }
                else if (c.Type == "date")
                {
                    // Date, time and datetime results come straight from the formatting helpers
                    // and are appended without further encoding here.
                    derivedValue = FormatDate(c.Value?.ToString());
                }
                else if (c.Type == "time")
                {
                    derivedValue = FormatTime(c.Value?.ToString());
                }
                else if (c.Type == "datetime")
                {
                    derivedValue = FormatDateTime(c.Value?.ToString());
                }
                else if (string.Equals(c.Type, "file", StringComparison.OrdinalIgnoreCase))
                {
                    // Receives the raw Value object rather than its string form, and the returned
                    // markup is inserted into the cell as is.
                    derivedValue = RenderFileAttachments(c.Value);
                }
                else if (string.Equals(c.Type, "module-association", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing configuration at either level gives an empty target, which sends
                    // the check to the raw-value branch.
                    var targetModule = c.CheckConfiguration?.ModuleAssociationConfiguration?.targetModule ?? string.Empty;
                    if (string.Equals(targetModule, "Users", StringComparison.OrdinalIgnoreCase) && userIdNameMap != null)
                    {
                        // IDs are resolved to user names only when the target is Users and a map
                        // was supplied. An empty result shows DefaultNaValue.
                        var resolvedNames = ResolveModuleAssociationUserNames(c.Value, userIdNameMap);
                        derivedValue = !string.IsNullOrWhiteSpace(resolvedNames) ? WebUtility.HtmlEncode(resolvedNames) : DefaultNaValue;
                    }
                    else
                    {
                        derivedValue = !string.IsNullOrWhiteSpace(c.Value?.ToString()) ? WebUtility.HtmlEncode(c.Value.ToString()) : DefaultNaValue;
                    }
                }
                else
                {
                    // Encoding happens before newlines become <br>, which keeps the inserted tags
                    // from being escaped. For example, "a\nb" becomes "a<br>b".
                    derivedValue = !string.IsNullOrWhiteSpace(c.Value?.ToString()) ? WebUtility.HtmlEncode(c.Value.ToString()).Replace("\n", "<br>") : DefaultNaValue;
                }

                content.Append("<tr>");
                // Only the label is encoded at this point because every branch above has already
                // encoded or formatted derivedValue.
                content.AppendFormat("<th style='width:45%'>{0}</th>", WebUtility.HtmlEncode(c.Check));
                content.AppendFormat("<td style='width:55%'>{0}</td>", derivedValue);
                content.Append("</tr>");
            }

            content.Append("</table>");
            return content.ToString();
        }

        // The name is trimmed before the lookup, so surrounding spaces still match. This path
        // takes precedence over table configuration and the grid.
        if (!string.IsNullOrWhiteSpace(section.SectionName) && SpecialSections.Contains(section.SectionName.Trim()))
        {
            content.Append(FormatPreventiveActionSection(section, preventiveActionsData, timeZone));
            return content.ToString();
        }

        // Both the flag and a non-null TableConfig are required. A flagged section without
        // configuration is rendered as a grid.
        if (section.IsSectionTable && section.TableConfig != null)
        {
            content.Append(RenderSectionTable(section));
            return content.ToString();
        }

        var totalChecks = section.Checks.Count;
        // One to three checks share a single row at equal widths, and four or more wrap at four
        // per row. For example, 2 checks give 50% columns and 7 checks give 25% columns in rows of
        // 4 and 3. Math.Max turns zero checks into 1 so the width division never divides by zero.
        var maxChecksPerRow = Math.Max(1, totalChecks <= 3 ? totalChecks : 4);
        var columnWidth = 100.0 / maxChecksPerRow;

        content.Append("<table class='section-table'>");

        for (var i = 0; i < totalChecks; i++)
        {
            // A row opens at every multiple of maxChecksPerRow, and the matching close is decided
            // at the end of the loop body.
            if (i % maxChecksPerRow == 0) content.Append("<tr>");

            var c = section.Checks[i];
            var derivedValue = DefaultNaValue;
            var value = c.Value?.ToString();
            // The "Unnamed Check" fallback is used only by the select branch. The other branches
            // use checkLabel, which encodes Check as is.
            var checkName = WebUtility.HtmlEncode(c.Check ?? "Unnamed Check");
            var checkLabel = WebUtility.HtmlEncode(c.Check);

            content.Append($"<td style='width: {columnWidth}%;'>");

            if (c.Type == "checkbox")
            {
                // Either "1" or "true" in any case marks the box, which is drawn as a disabled
                // input so it shows the state without being editable.
                var isChecked = c.Value?.ToString() == "1" || string.Equals(c.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
                content.AppendFormat("{0} <input type='checkbox' {1} disabled>", checkLabel,
                    isChecked ? "checked='checked'" : "");
            }
            else if (string.Equals(c.Type, "radiobutton", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Type, "radio", StringComparison.OrdinalIgnoreCase))
            {
                var selectedText = c.CheckOptions?.FirstOrDefault(o => o.OptionId.ToString() == value)?.OptionText;
                derivedValue = !string.IsNullOrWhiteSpace(selectedText) ? WebUtility.HtmlEncode(selectedText) : DefaultNaValue;
                content.AppendFormat("<strong>{0}</strong>: {1}", checkLabel, derivedValue);
            }
            else if (string.Equals(c.Type, "signature", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Type, "signature with approval", StringComparison.OrdinalIgnoreCase))
            {
                var joinedText = string.Empty;
                // Signer text appears only when both the signed user name and the timestamp are
                // present, and otherwise DefaultNaValue is shown. The timestamp uses its default
                // string form.
                if (!string.IsNullOrWhiteSpace(c.SignatureConfiguration.SignedUserName) && c.SignatureConfiguration.SignedDateAndTime != null)
                {
                    joinedText = $"Signed by {c.SignatureConfiguration.SignedUserName} at {c.SignatureConfiguration.SignedDateAndTime}.";
                }
                content.AppendFormat("{0}: {1}", checkLabel, string.IsNullOrWhiteSpace(joinedText) ? DefaultNaValue : WebUtility.HtmlEncode(joinedText));
            }
            else if (c.Type == "date")
            {
                string formatted;
                // A label containing "Completion Date" anywhere, ignoring case, is parsed with the
                // general culture-aware TryParse. All output uses the dd-MMM-yyyy pattern with a
                // three-letter month.
                if (!string.IsNullOrWhiteSpace(c.Check) && c.Check.IndexOf("Completion Date", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    formatted = DateTime.TryParse(c.Value?.ToString(), out var parsedDate)
                        ? parsedDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)
                        : DefaultNaValue;
                }
                else
                {
                    string[] formats = { "dd-MM-yyyy", "yyyy-MM-dd" };
                    // Other dates try day-first dd-MM-yyyy and ISO yyyy-MM-dd exactly before
                    // falling back to a general parse. Convert.ToString turns a null Value into an
                    // empty string, which fails both parses and shows DefaultNaValue.
                    formatted = DateTime.TryParseExact(Convert.ToString(c.Value), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                        ? parsed.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)
                        : DateTime.TryParse(Convert.ToString(c.Value), out parsed)
                            ? parsed.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)
                            : DefaultNaValue;
                }
                content.AppendFormat("<strong>{0}</strong>: {1}", checkLabel, formatted);
            }
            else if (c.Type == "time")
            {
                content.AppendFormat("<strong>{0}</strong>: {1}", checkLabel, FormatTime(c.Value?.ToString()));
            }
            else if (c.Type == "datetime")
            {
                content.AppendFormat("<strong>{0}</strong>: {1}", checkLabel, FormatDateTime(c.Value?.ToString()));
            }
            else if (c.Type == "multiselect")
            {
                // Multiselect parsing matches the two-column layout, with the same "[]" default
                // and the same swallowed JSON errors.
                List<CheckOption> selectedOptions = null;
                try
                {
                    selectedOptions = JsonConvert.DeserializeObject<List<CheckOption>>(
                        c.Value?.ToString() ?? "[]");
                }
                catch
                {
                    selectedOptions = new List<CheckOption>();
                }

                derivedValue = (selectedOptions == null || !selectedOptions.Any()) ? DefaultNaValue : string.Join(", ", selectedOptions.Select(o => WebUtility.HtmlEncode(o.OptionText)));
                content.AppendFormat("<strong>{0}</strong>: {1}", checkLabel, derivedValue);
            }
            else if (string.Equals(c.Type, "select", StringComparison.OrdinalIgnoreCase))
            {
                derivedValue = WebUtility.HtmlEncode(GetSelectDisplayValue(value));
                // This branch labels the cell with checkName, so a check without a name still
                // shows "Unnamed Check".
                content.AppendFormat("<strong>{0}</strong>: {1}", checkName, derivedValue);
            }
            else if (c.Type == "dynamicradiobutton")
            {
                if (string.IsNullOrWhiteSpace(c.Value?.ToString()) || c.Value?.ToString() == "0")
                {
                    derivedValue = DefaultNaValue;
                }
                else
                {
                    // When no option matches, the raw stored value is shown before falling back to
                    // DefaultNaValue.
                    var selectedText = c.CheckOptions?.FirstOrDefault(o => o.OptionId.ToString() == c.Value?.ToString())?.OptionText 
                        ?? c.Value?.ToString() 
                        ?? DefaultNaValue;
                    derivedValue = WebUtility.HtmlEncode(selectedText);
                }

                content.AppendFormat("<strong>{0}: </strong> {1}", checkLabel, derivedValue);
            }
            else if (c.Type == "table")
            {
                try
                {
                    // Column definitions come from columnItems as a JSON array of objects that may
                    // carry "header", "field" and "type" keys. Rows come from Value as a JSON
                    // array of objects keyed by those field names. Any exception in parsing or
                    // rendering ends at the catch below, which writes "label: DefaultNaValue".
                    var configJson = c.CheckConfiguration?.columnItems?.ToString() ?? "[]";
                    var previewColumns = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(configJson);
                    var previewRows = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(c.Value?.ToString() ?? "[]");

                    if (previewColumns != null && previewColumns.Any())
                    {
                        // The data table is nested inside the current grid cell, with one header
                        // cell per column in definition order.
                        content.Append("<table class='inner-table' border='1' cellspacing='0' cellpadding='5'>");
                        content.Append("<tr>");
                        foreach (var column in previewColumns)
                        {
                            content.AppendFormat("<th>{0}</th>", WebUtility.HtmlEncode(column.ContainsKey("header") ? column["header"]?.ToString() : ""));
                        }

                        content.Append("</tr>");

                        // With no rows, a single row of DefaultNaValue cells is written, one per
                        // column, so the table is never headers only.
                        if (previewRows != null && previewRows.Any())
                        {
                            for (var rowIndex = 0; rowIndex < previewRows.Count; rowIndex++)
                            {
                                var row = previewRows[rowIndex];
                                content.Append("<tr>");
                                foreach (var column in previewColumns)
                                {
                                    var field = column.ContainsKey("field") ? column["field"]?.ToString() : "";
                                    var cellValue = DefaultNaValue;

                                    if (!string.IsNullOrEmpty(field))
                                    {
                                        // A serial-number column keeps any stored value and
                                        // otherwise numbers rows from 1, so the third row shows
                                        // "3".
                                        if (field.Equals("sno", StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (row.ContainsKey(field) && !string.IsNullOrWhiteSpace(row[field]?.ToString()))
                                            {
                                                cellValue = WebUtility.HtmlEncode(row[field].ToString());
                                            }
                                            else
                                            {
                                                cellValue = (rowIndex + 1).ToString();
                                            }
                                        }
                                        else if (row.ContainsKey(field))
                                        {
                                            // Columns typed "date" are formatted by
                                            // ActionTrackerPdfHelper.FormatTableDateCell, and that
                                            // output is not encoded here. Other values are encoded
                                            // text.
                                            var columnType = column.ContainsKey("type") && column["type"] != null ? column["type"].ToString() : string.Empty;
                                            if (string.Equals(columnType, "date", StringComparison.OrdinalIgnoreCase))
                                            {
                                                cellValue = ActionTrackerPdfHelper.FormatTableDateCell(row[field]);
                                            }
                                            else
                                            {
                                                // A column with no field name, or a row missing that
                                                // field, keeps DefaultNaValue.
                                                var textValue = row[field] != null ? row[field].ToString() : string.Empty;
                                                cellValue = !string.IsNullOrWhiteSpace(textValue) ? WebUtility.HtmlEncode(textValue) : DefaultNaValue;
                                            }
                                        }
                                    }

                                    content.AppendFormat("<td>{0}</td>", cellValue);
                                }

                                content.Append("</tr>");
                            }
                        }
                        else
                        {
                            content.Append("<tr>");
                            foreach (var _ in previewColumns)
                            {
                                content.AppendFormat("<td>{0}</td>", DefaultNaValue);
                            }

                            content.Append("</tr>");
                        }

                        content.Append("</table>");
                    }
                    else
                    {
                        content.AppendFormat("{0}: {1}", checkLabel, DefaultNaValue);
                    }
                }
                catch
                {
                    content.AppendFormat("{0}: {1}", checkLabel, DefaultNaValue);
                }
            }
            else if (c.Type == "singleselect")
            {
                // A null Value writes nothing, so the cell is opened and closed empty with no
                // label.
                if (c.Value != null)
                {
                    var optionText = string.Empty;

                    try
                    {
                        // Value may already be a parsed JArray or a string. In both array cases
                        // the first element's OptionText is shown.
                        if (c.Value is JArray jArray)
                        {
                            optionText = jArray.FirstOrDefault()?["OptionText"]?.ToString();
                        }
                        else
                        {
                            var rawJson = c.Value.ToString();
                            // A string starting with "[" is parsed as an array. Any other string
                            // is shown as the option text itself.
                            if (rawJson.Trim().StartsWith("["))
                            {
                                var optionsArray = JArray.Parse(rawJson);
                                optionText = optionsArray.FirstOrDefault()?["OptionText"]?.ToString();
                            }
                            else
                            {
                                optionText = rawJson;
                            }
                        }
                    }
                    catch
                    {
                        // If parsing fails, the raw string is shown instead of dropping the value.
                        optionText = c.Value.ToString();
                    }

                    content.AppendFormat("<strong>{0}</strong>: {1}", checkLabel, !string.IsNullOrWhiteSpace(optionText) ? WebUtility.HtmlEncode(optionText) : DefaultNaValue);
                }
            }
            else if (string.Equals(c.Type, "module-association", StringComparison.OrdinalIgnoreCase))
            {
                // This follows the same rule as the two-column layout: names are resolved only for
                // a Users target with a supplied map, and any other case shows the encoded raw
                // value.
                var targetModule = c.CheckConfiguration?.ModuleAssociationConfiguration?.targetModule ?? string.Empty;
                if (string.Equals(targetModule, "Users", StringComparison.OrdinalIgnoreCase) && userIdNameMap != null)
                {
                    var resolvedNames = ResolveModuleAssociationUserNames(c.Value, userIdNameMap);
                    content.AppendFormat("<strong>{0}</strong>: {1}", checkLabel, !string.IsNullOrWhiteSpace(resolvedNames) ? WebUtility.HtmlEncode(resolvedNames) : DefaultNaValue);
                }
                else
                {
                    var moduleValue = !string.IsNullOrWhiteSpace(c.Value?.ToString()) ? WebUtility.HtmlEncode(c.Value.ToString()) : DefaultNaValue;
                    content.AppendFormat("<strong>{0}</strong>: {1}", checkLabel, moduleValue);
                }
            }
            else
            {
                var text = !string.IsNullOrWhiteSpace(c.Value?.ToString()) ? WebUtility.HtmlEncode(c.Value.ToString()).Replace("\n", "<br>") : DefaultNaValue;

                // When a check has no label, the value is written alone, with no "label:" prefix.
                if (string.IsNullOrWhiteSpace(c.Check))
                {
                    content.Append(text);
                }
                else
                {
                    content.AppendFormat("<strong>{0}</strong>: {1}", checkLabel, text);
                }
            }

            content.Append("</td>");

            // A row closes after every maxChecksPerRow-th cell or after the last check, so a final
            // partial row is still closed. For example, 7 checks close rows after indices 3 and 6.
            if ((i + 1) % maxChecksPerRow == 0 || i == totalChecks - 1) content.Append("</tr>");
        }

        content.Append("</table>");
        if (section.SectionFiles != null && section.SectionFiles.Any())
        {
            // The media server URL is joined directly to each stored path, and backslashes
            // anywhere in the result become forward slashes.
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            content.Append("<table class='attachments'>");
            content.Append("<tr><th>Attachments</th></tr>");
            content.Append("<tr><td>");
            content.Append("<div class='image-grid-container'>");
            // The file list is walked twice. The first pass puts every image into one grid cell,
            // and the second gives each other file its own row, so images appear above documents
            // whatever their stored order.
            foreach (var file in section.SectionFiles)
            {
                var fileUrl = $"{mediaServerUrl}{file.Value}".Replace("\\", "/");
                // FileType is compared in lower case. A null FileType never matches "image" and is
                // listed as a link in the second pass.
                if (file.FileType?.ToLower() == "image")
                {

                    content.AppendFormat("<a href='{0}' target='_blank'><img src='{0}' alt='Image' class='image-grid' style='max-width: 300px; max-height: 300px; width: auto; height: auto; margin: 5px;'></a>", WebUtility.HtmlEncode(fileUrl));
                }
            }
            content.Append("</div></td></tr>");
            foreach (var file in section.SectionFiles)
            {
                var fileUrl = $"{mediaServerUrl}{file.Value}".Replace("\\", "/");
                if (file.FileType?.ToLower() != "image")
                {
                    content.Append("<tr><td style='padding: 5px 10px;'>");
                    // Both the href and the visible name are HTML-encoded, and the name is derived
                    // from the full URL rather than the stored path.
                    content.AppendFormat("<a href='{0}' target='_blank' class='attachment-link' style='display: block; padding: 3px 0;'>{1}</a>", WebUtility.HtmlEncode(fileUrl), WebUtility.HtmlEncode(GetDisplayFileName(fileUrl)));
                    content.Append("</td></tr>");
                }
            }
            content.Append("</table>");
        }
        return content.ToString();
    }
        }
    }

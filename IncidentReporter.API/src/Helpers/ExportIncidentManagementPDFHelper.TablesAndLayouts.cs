/*
 * Turns incident data into HTML fragments for the incident-management PDF export. It builds a grid
 * for a section's configured table, a two-column label/value table for an incident section's
 * checks, and attachment link lists and image grids for history entries and section files. Stored
 * raw values such as option IDs, checkbox flags and JSON-encoded selections are resolved into
 * readable text. Missing or unusable values become DefaultNaValue. HtmlText encodes every value
 * except that placeholder.
 */
using static IncidentReporter.API.Helpers.CheckValueProcessor;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace IncidentReporter.API.Helpers
{
    public partial class ExportIncidentManagementPDFHelper
    {
        /// <summary>
        /// Builds the section's table from TableConfig. Column definitions come from
        /// CheckConfiguration.columnsItems and row data from Rows. It returns an empty string when
        /// there is no config, no columns, or any exception is thrown while rendering.
        /// </summary>
        private static string RenderSectionTable(InvestigationSection section)
        {
            if (section?.TableConfig == null)
                return string.Empty;

            try
            {
                // A missing or non-array columnsItems becomes an empty array. That empty array
                // makes the method return an empty string further down.
                JArray columns = section.TableConfig?["CheckConfiguration"]?["columnsItems"]?.Type == JTokenType.Array
                    ? (JArray)section.TableConfig["CheckConfiguration"]["columnsItems"]
                    : new JArray();

                // Each row becomes a string-keyed dictionary. Cells are later looked up by each
                // column's "field" value, so a row that lacks that key shows DefaultNaValue.
                List<Dictionary<string, object>> rows = section.TableConfig?["Rows"]?.Type == JTokenType.Array
                    ? section.TableConfig["Rows"].ToObject<List<Dictionary<string, object>>>()
                    : new List<Dictionary<string, object>>();

                if (columns == null || !columns.Any())
                    return string.Empty;

                var sb = new StringBuilder();
                sb.Append("<table class='inner-table' border='1' cellspacing='0' cellpadding='5'>");

                // ---- Headers ----
                sb.Append("<tr>");
                // Emits exactly one header cell per column, so every body row must also emit one
                // cell per column to keep the grid aligned.
                foreach (var col in columns)
                {
                    sb.AppendFormat("<th>{0}</th>",
                        WebUtility.HtmlEncode(col["header"]?.ToString() ?? ""));
                }
                sb.Append("</tr>");

                // ---- Rows ----
                if (rows != null && rows.Any())
                {
                    // The index is kept so the S.No column can fall back to a 1-based position.
                    for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                    {
                        sb.Append("<tr>");
                        var row = rows[rowIndex];

                        foreach (var col in columns)
                        {
                            // An empty field key leaves the cell at DefaultNaValue, because no row
                            // lookup is possible.
                            string fieldKey = col["field"]?.ToString() ?? "";
                            string colType = col["type"]?.ToString() ?? string.Empty;

                            // ---- Skip object type columns — show n/a ----
                            if (colType.Equals("object", StringComparison.OrdinalIgnoreCase))
                            {
                                // Object-typed columns are never read from the row. Their cell is
                                // written directly and skips HtmlText.
                                sb.Append("<td>n/a</td>");
                                continue;
                            }

                            string displayValue = DefaultNaValue;

                            if (!string.IsNullOrEmpty(fieldKey))
                            {
                                // ---- S.No special case ----
                                if (fieldKey.Equals("sno", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A stored non-blank S.No wins; otherwise the position is
                                    // used. For example, the third row with no sno value shows
                                    // "3".
                                    displayValue = row.ContainsKey(fieldKey) &&
                                                   !string.IsNullOrWhiteSpace(row[fieldKey]?.ToString())
                                        ? row[fieldKey].ToString()
                                        : (rowIndex + 1).ToString();
                                }
                                else if (row.ContainsKey(fieldKey))
                                {
                                    // ---- Handle each type ----
                                    if (string.Equals(colType, "date", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Date cells are formatted by the shared action-tracker
                                        // helper, so both exports display table dates the same
                                        // way.
                                        displayValue = ActionTrackerPdfHelper.FormatTableDateCell(row[fieldKey]);
                                    }
                                    else if (string.Equals(colType, "select", StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(colType, "radio", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Row value may be an option ID (number/numeric string) — resolve to option text
                                        string rawVal = row[fieldKey]?.ToString();
                                        if (string.IsNullOrWhiteSpace(rawVal))
                                        {
                                            displayValue = DefaultNaValue;
                                        }
                                        else
                                        {
                                            // Try to match against column options
                                            try
                                            {
                                                // Matching compares OptionId and the raw value as
                                                // strings. A row value of 3 matches an option whose
                                                // OptionId is 3 or "3". An unmatched or blank option
                                                // text falls back to DefaultNaValue.
                                                var opts = col["options"] as JArray;
                                                var matched = opts?
                                                    .FirstOrDefault(o => o["OptionId"]?.ToString() == rawVal)
                                                    ?["OptionText"]?.ToString();
                                                displayValue = !string.IsNullOrWhiteSpace(matched)
                                                    ? matched
                                                    : DefaultNaValue;
                                            }
                                            catch
                                            {
                                                displayValue = DefaultNaValue;
                                            }
                                        }
                                    }
                                    else if (string.Equals(colType, "checkbox", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Checkbox value stored as true/false/1/0 — resolve to label using options
                                        string rawVal = row[fieldKey]?.ToString();
                                        // "true" is compared without case, so a deserialized
                                        // boolean rendered as "True" also counts as checked. Any
                                        // other value, including null, counts as unchecked.
                                        bool isChecked = string.Equals(rawVal, "true", StringComparison.OrdinalIgnoreCase)
                                            || rawVal == "1";
                                        var opts = col["options"] as JArray;
                                        if (opts != null)
                                        {
                                            // Checked maps to option ID "1" and unchecked to "2".
                                            // If that option is absent or has no text, the cell
                                            // falls back to Yes/No.
                                            string matchId = isChecked ? "1" : "2";
                                            var matched = opts
                                                .FirstOrDefault(o => o["OptionId"]?.ToString() == matchId)
                                                ?["OptionText"]?.ToString();
                                            displayValue = !string.IsNullOrWhiteSpace(matched)
                                                ? matched
                                                : (isChecked ? "Yes" : "No");
                                        }
                                        else
                                        {
                                            displayValue = isChecked ? "Yes" : "No";
                                        }
                                    }
                                    else
                                    {
                                        // Default: text, number, module-association, etc.
                                        string cellVal = row[fieldKey] != null ? row[fieldKey].ToString() : string.Empty;
                                        // Any other column type prints the raw value as text, and
                                        // blank values become DefaultNaValue.
                                        displayValue = string.IsNullOrWhiteSpace(cellVal) ? DefaultNaValue : cellVal;
                                    }
                                }
                            }

                            // Every computed cell passes through HtmlText, so only the placeholder
                            // reaches the HTML unencoded.
                            sb.AppendFormat("<td>{0}</td>", HtmlText(displayValue));
                        }

                        sb.Append("</tr>");
                    }
                }
                else
                {
                    // With no rows, a single placeholder row is emitted so the table still shows
                    // under its headers.
                    sb.Append("<tr>");
                    foreach (var col in columns)
                    {
                        sb.AppendFormat("<td>{0}</td>", DefaultNaValue);
                    }
                    sb.Append("</tr>");
                }

                sb.Append("</table>");
                return sb.ToString();
            }
            catch
            {
                // Any failure while parsing or rendering drops the whole table rather than leaving
                // partial markup.
                return string.Empty;
            }
        }

        /// <summary>
        /// Encodes a value for HTML, except that DefaultNaValue is returned unchanged and so is
        /// emitted exactly as defined.
        /// </summary>
        private static string HtmlText(string value)
        {
            return value == DefaultNaValue ? value : WebUtility.HtmlEncode(value);
        }

        /// <summary>
        /// Returns the last path segment of the URL for use as link text. Names longer than 45
        /// characters are cut to 42 characters plus "...", so the result is at most 45 characters.
        /// A 50-character name keeps its first 42 characters.
        /// </summary>
        private static string GetDisplayFileName(string fileUrl)
        {
            string filename = Path.GetFileName(fileUrl);

            if (!string.IsNullOrWhiteSpace(filename) && filename.Length > 45)
            {
                return filename.Substring(0, 42) + "...";
            }

            return filename;
        }

        /// <summary>
        /// Appends a history entry's attachments to format. First comes one div of links, in the
        /// order audio, video, documents, then images the PDF cannot show. Displayable images
        /// follow in a separate grid of linked thumbnails. Null or empty input appends nothing.
        /// </summary>
        private static void AppendHistoryAttachments(
            StringBuilder format,
            List<IncidentManagementHistoryAttachmentDBO> attachments,
            string mediaServerUrl,
            string[] pdfUnsupportedImageTypes)
        {
            if (attachments == null || !attachments.Any())
                return;

            // Attachments are grouped by comparing their type name with the enum member's name.
            // Each path is prefixed with the media server URL and has its backslashes turned into
            // forward slashes. An attachment whose type matches none of the four groups is not
            // rendered.
            var audioAttachments = attachments
                .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Audio.ToString())
                .Select(a => new AttachmentView { Path = string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"), FileName = a.FileName })
                .ToList();

            var videoAttachments = attachments
                .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Video.ToString())
                .Select(a => new AttachmentView { Path = string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"), FileName = a.FileName })
                .ToList();

            var documentAttachments = attachments
                .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.File.ToString())
                .Select(a => new AttachmentView { Path = string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"), FileName = a.FileName })
                .ToList();

            var allImages = attachments
                .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Image.ToString())
                .Select(a => new AttachmentView { Path = string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"), FileName = a.FileName })
                .ToList();

            // Images whose path ends with an extension in pdfUnsupportedImageTypes (ignoring case)
            // go to the link list instead of the thumbnail grid. For example, with ".heic" in the
            // list, "a/b.HEIC" becomes a link.
            var displayablePhotos = allImages
                .Where(p => !pdfUnsupportedImageTypes.Any(ext =>
                    p.Path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            var otherImageFiles = allImages
                .Where(p => pdfUnsupportedImageTypes.Any(ext =>
                    p.Path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            format.Append("<div>");

            // The counter advances only when a fallback name is used. Two unnamed audio files
            // around a named one are labelled "Audio 1" and "Audio 2".
            int audioIndex = 1;
            foreach (var audio in audioAttachments)
            {
                // The file name is the link text when present; blank names get a numbered "Audio
                // N" label.
                string displayName = !string.IsNullOrWhiteSpace(audio.FileName)
                    ? audio.FileName
                    : $"Audio {audioIndex++}";

                format.Append(
                    $"<a href='{WebUtility.HtmlEncode(audio.Path)}' class='history-audio-video-file' " +
                    $"target='_blank'>{WebUtility.HtmlEncode(displayName)}</a><br/>"
                );
            }

            int videoIndex = 1;
            foreach (var video in videoAttachments)
            {
                string displayName = !string.IsNullOrWhiteSpace(video.FileName)
                    ? video.FileName
                    : $"Video {videoIndex++}";

                format.Append(
                    $"<a href='{WebUtility.HtmlEncode(video.Path)}' class='history-audio-video-file' " +
                    $"target='_blank'>{WebUtility.HtmlEncode(displayName)}</a><br/>"
                );
            }

            int docIndex = 1;
            foreach (var doc in documentAttachments)
            {
                string displayName = !string.IsNullOrWhiteSpace(doc.FileName)
                    ? doc.FileName
                    : $"File {docIndex++}";

                format.Append(
                    $"<a href='{WebUtility.HtmlEncode(doc.Path)}' class='history-audio-video-file' " +
                    $"target='_blank'>{WebUtility.HtmlEncode(displayName)}</a><br/>"
                );
            }

            int imgIndex = 1;
            foreach (var imgFile in otherImageFiles)
            {
                string displayName = !string.IsNullOrWhiteSpace(imgFile.FileName)
                    ? imgFile.FileName
                    : $"Image File {imgIndex++}";

                format.Append(
                    $"<a href='{WebUtility.HtmlEncode(imgFile.Path)}' class='history-audio-video-file' " +
                    $"target='_blank'>{WebUtility.HtmlEncode(displayName)}</a><br/>"
                );
            }

            format.Append("</div>");

            // The grid container is written only when there is at least one displayable photo, so
            // no empty grid appears.
            if (displayablePhotos.Any())
            {
                format.Append("<div class='image-grid-container'>");
                foreach (var photo in displayablePhotos)
                {
                    string displayName = !string.IsNullOrWhiteSpace(photo.FileName)
                        ? photo.FileName
                        : "Image";

                    format.Append(
                        $"<a href='{WebUtility.HtmlEncode(photo.Path)}' target='_blank'>" +
                        $"<img src='{WebUtility.HtmlEncode(photo.Path)}' alt='{WebUtility.HtmlEncode(displayName)}' class='image-grid' />" +
                        "</a>"
                    );
                }
                format.Append("</div>");
            }
        }

        /// <summary>
        /// Renders an incident section as a table with one row per check: the check label on the
        /// left and its resolved value on the right. Image files, then other files, follow below. A
        /// section with no checks returns an empty string, and its files are not rendered either.
        /// The userIdNameMap argument is used only for module-association checks that target Users.
        /// </summary>
        private static string RenderRowWiseLayout(IncidentSection section, Dictionary<int, string> userIdNameMap = null)
        {
            var sb = new StringBuilder();

            if (section.Checks == null || !section.Checks.Any())
                return string.Empty;

            sb.Append(@"<table class='section-table' style='width:100%; border-collapse: collapse;'>");

            foreach (var check in section.Checks)
            {
                var rawValue = check.Value?.ToString();
                string displayValue = DefaultNaValue;
                bool isEncoded = false;

                // Check type names are matched case-sensitively here, except for select and
                // module-association, which ignore case.
                if (check.Type == "checkbox")
                {
                    // A value of "1" or "true" (any case) counts as checked. Everything else,
                    // including null, renders as "No".
                    bool isChecked = (check.Value?.ToString() == 1.ToString());

                    if (!isChecked)
                    {
                        isChecked = string.Equals(check.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
                    }

                    displayValue = isChecked ? "Yes" : "No";
                }

                else if (check.Type == "radiobutton" || check.Type == "radio" || check.Type == "radio")
                {
                    if (check.CheckOptions?.Count > 0)
                    {
                        // The loop does not stop at the first hit, so if several options share the
                        // ID the last one's text is shown. No match leaves DefaultNaValue.
                        foreach (var option in check.CheckOptions)
                        {
                            if (option.OptionId.ToString() == check.Value?.ToString())
                            {
                                displayValue = option.OptionText;
                            }
                        }
                    }
                    else
                    {
                        // Without options, the value is read as a flag: "1" is Yes, "0" is No, and
                        // anything else is DefaultNaValue.
                        displayValue = check.Value?.ToString() == 1.ToString() ? "Yes"
                            : check.Value?.ToString() == 0.ToString() ? "No"
                            : DefaultNaValue;
                    }
                }

                else if (check.Type == "multiselect")
                {
                    try
                    {
                        // The value is expected to be a JSON array of option objects, and their
                        // texts are joined with ", ". A null value parses as an empty list, and
                        // invalid JSON falls to DefaultNaValue.
                        var selectedOptions = JsonConvert.DeserializeObject<List<CheckOption>>(
                            check.Value?.ToString() ?? "[]");

                        displayValue = selectedOptions != null && selectedOptions.Any()
                            ? string.Join(", ", selectedOptions.Select(o => o.OptionText))
                            : DefaultNaValue;
                    }
                    catch
                    {
                        displayValue = DefaultNaValue;
                    }
                }
                else if (string.Equals(check.Type, "select", StringComparison.OrdinalIgnoreCase))
                {
                    // Select values may be JSON arrays, objects, strings or plain text;
                    // GetSelectDisplayValue handles each form.
                    displayValue = GetSelectDisplayValue(rawValue);
                }
                else if (check.Type == "dynamicradiobutton")
                {
                    // Unlike the radio branch, this branch takes the first option whose ID
                    // matches.
                    var matched = check.CheckOptions?
                        .FirstOrDefault(o => o.OptionId.ToString() == check.Value?.ToString())
                        ?.OptionText;

                    displayValue = string.IsNullOrWhiteSpace(matched) ? DefaultNaValue : matched;
                }
                else if (check.Type == "date")
                {
                    displayValue = FormatDate(check.Value?.ToString());
                }
                else if (check.Type == "time")
                {
                    displayValue = FormatTime(check.Value?.ToString());
                }
                else if (check.Type == "datetime")
                {
                    displayValue = FormatDateTime(check.Value?.ToString());
                }
                else if (string.Equals(check.Type, "module-association", StringComparison.OrdinalIgnoreCase))
                {
                    // User-targeted associations are turned into names through the supplied map.
                    // Without a map, or for any other target module, the raw value is shown as is.
                    var targetModule = check.CheckConfiguration?.ModuleAssociationConfiguration?.targetModule ?? string.Empty;
                    if (string.Equals(targetModule, "Users", StringComparison.OrdinalIgnoreCase) && userIdNameMap != null)
                    {
                        string userNames = ResolveModuleAssociationUserNames(check.Value, userIdNameMap);
                        displayValue = string.IsNullOrWhiteSpace(userNames) ? DefaultNaValue : userNames;
                    }
                    else
                    {
                        displayValue = string.IsNullOrWhiteSpace(check.Value?.ToString()) ? DefaultNaValue : check.Value.ToString();
                    }
                }
                else
                {
                    // Free text is encoded here so its newlines can become <br> tags. isEncoded
                    // then stops the cell write from encoding those tags a second time.
                    displayValue = string.IsNullOrWhiteSpace(check.Value?.ToString()) ? DefaultNaValue : WebUtility.HtmlEncode(check.Value.ToString()).Replace("\n", "<br>");
                    isEncoded = true;
                }

                sb.Append("<tr>");
                sb.AppendFormat(@"<th style='width:30%; vertical-align:top; border:1px solid #000; padding:6px;'>{0}</th>", WebUtility.HtmlEncode(check.Check?.ToString()));
                // The value cell is encoded here unless the default branch already encoded it.
                sb.AppendFormat(@"<td style='width:70%; border:1px solid #000; padding:6px;'>{0}</td>", isEncoded ? displayValue : HtmlText(displayValue));
                sb.Append("</tr>");
            }

            sb.Append("</table>");

            // Attachments render in two passes over SectionFiles: first image thumbnails in a
            // bordered grid, then a link table for every non-image file.
            if (section.SectionFiles != null && section.SectionFiles.Any())
            {
                // Section file values are stored as paths relative to the media server URL from
                // app settings.
                var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                sb.Append("<table class='attachments'>");
                sb.Append("<tr><th>Attachments</th></tr>");
                sb.Append("</table>");

                sb.Append("<div class='image-grid-container' style='border:1px solid #000; padding:10px;'>");

                // FileType is compared as lowercase "image". A null FileType is not an image, so
                // that file goes to the link table.
                foreach (var file in section.SectionFiles)
                {
                    var fullUrl = string.Format("{0}{1}", mediaServerUrl, file.Value).Replace("\\", "/");

                    if (file.FileType?.ToLower() == "image")
                    {
                        sb.AppendFormat(
                            @"<a href='{0}' target='_blank' style='display:inline-block; margin:5px;'><img src='{0}' style='max-width:350px; max-height:250px; height:auto; width:auto;'></a>",
                            WebUtility.HtmlEncode(fullUrl)
                        );
                    }
                }

                sb.Append("</div>");

                // The link table is emitted even when every file is an image, in which case it has
                // no rows.
                sb.Append("<table class='attachments'>");
                foreach (var file in section.SectionFiles)
                {
                    var fullUrl = string.Format("{0}{1}", mediaServerUrl, file.Value).Replace("\\", "/");

                    if (file.FileType?.ToLower() != "image")
                    {
                        sb.Append("<tr><td style='padding:5px;'>");
                        sb.AppendFormat(
                            @"<a href='{0}' target='_blank'>{1}</a>",
                            WebUtility.HtmlEncode(fullUrl),
                            WebUtility.HtmlEncode(GetDisplayFileName(fullUrl))
                        );
                        sb.Append("</td></tr>");
                    }
                }
                sb.Append("</table>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Turns a stored select value into display text. A JSON array yields its objects'
        /// OptionText values and its plain strings, joined with ", ". A JSON object yields its
        /// OptionText. A JSON string yields its text, except that "0" becomes DefaultNaValue.
        /// </summary>
        private static string GetSelectDisplayValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DefaultNaValue;

            try
            {
                // Plain text such as Red is not valid JSON, so parsing throws and the catch
                // returns it as is. A quoted "\"Red\"" parses as a string token.
                var token = JToken.Parse(value);

                if (token.Type == JTokenType.Array)
                {
                    // Entries that are neither objects with OptionText nor strings are skipped. If
                    // nothing usable remains, the result is DefaultNaValue.
                    var optionList = token.ToObject<List<JToken>>();

                    if (optionList != null && optionList.Any())
                    {
                        var texts = optionList
                            .Where(o => o != null)
                            .Select(o =>
                            {
                                if (o.Type == JTokenType.Object && o["OptionText"] != null)
                                    return o["OptionText"]?.ToString();

                                if (o.Type == JTokenType.String)
                                    return o.ToString();

                                return null;
                            })
                            .Where(t => !string.IsNullOrWhiteSpace(t))
                            .ToList();

                        return texts.Any()
                            ? string.Join(", ", texts)
                            : DefaultNaValue;
                    }
                }
                else if (token.Type == JTokenType.Object)
                {
                    // An object without OptionText gives DefaultNaValue.
                    return token["OptionText"]?.ToString() ?? DefaultNaValue;
                }
                else if (token.Type == JTokenType.String)
                {
                    string text = token.ToString();
                    // "0" is treated as no selection.
                    return text == "0" ? DefaultNaValue : text;
                }
            }
            catch
            {
                // Unparseable input is shown raw, except that "0" still means no selection.
                return value == "0" ? DefaultNaValue : value;
            }

            // Reached for an empty array and for other token types. A bare number such as 5 parses
            // as an integer token and so displays as DefaultNaValue, not "5".
            return DefaultNaValue;
        }
    }
}

/*
 * Renders incident-management sections as HTML fragments for the PDF export. One method turns a
 * preventive-action task list into an eight-column table. The other turns a section's checks into
 * a two-column label and value table, followed by the section's own attachments. Both methods
 * build their output in a StringBuilder and return the finished string to the caller. Missing or
 * blank values are shown as DefaultNaValue, and the date, select and user-name helpers are shared
 * with the rest of the class.
 */
using static IncidentReporter.API.Helpers.CheckValueProcessor;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;

namespace IncidentReporter.API.Helpers
{
    public partial class ExportIncidentManagementPDFHelper
    {
        /// <summary>
        /// Formats preventive action sections (Preventive Actions, Horizontal Deployment) for PDF export as HTML table
        /// </summary>
        private static string FormatPreventiveActionSection(InvestigationSection section, PreventiveActionSections preventiveActionsData = null, string timeZone = null)
        {
            var html = new System.Text.StringBuilder();
            html.Append("<div class='preventive-actions-section'>");
            html.Append("<table class='section-table'>");
            
            // Header row
            html.Append("<tr>");
            html.Append("<th>UID</th>");
            html.Append("<th>Site Name</th>");
            html.Append("<th>Category Name</th>");
            html.Append("<th>Assignee Name</th>");
            html.Append("<th>Due Date</th>");
            html.Append("<th>Created By</th>");
            html.Append("<th>Description</th>");
            html.Append("<th>Status</th>");
            html.Append("</tr>");
            
            // Get the appropriate data based on section name
            List<TaskDTO> tasks = null;
            // With no preventiveActionsData, tasks stays null and the table gets a single NA row.
            // The switch compares section names exactly and is case-sensitive, so any other
            // spelling also leaves tasks null.
            if (preventiveActionsData != null)
            {
                switch (section.SectionName)
                {
                    case "Preventive Actions":
                        tasks = preventiveActionsData.PreventiveActions;
                        break;
                    case "Horizontal Deployment of Preventive Actions With in the Site":
                        tasks = preventiveActionsData.PreventiveActionsWithinSite;
                        break;
                    case "Horizontal Deployment of Preventive Actions Across the Sites":
                        tasks = preventiveActionsData.PreventiveActionsAcrossSite;
                        break;
                }
            }
            
            // Data rows
            if (tasks != null && tasks.Any())
            {
                foreach (var task in tasks)
                {
                    html.Append("<tr>");
                    // Each text column replaces a null with DefaultNaValue before encoding. An
                    // empty string is not replaced and shows as an empty cell.
                    html.Append($"<td>{WebUtility.HtmlEncode(task.TaskUid ?? DefaultNaValue)}</td>");
                    html.Append($"<td>{WebUtility.HtmlEncode(task.SiteName ?? DefaultNaValue)}</td>");
                    html.Append($"<td>{WebUtility.HtmlEncode(task.CategoryName ?? DefaultNaValue)}</td>");
                    html.Append($"<td>{WebUtility.HtmlEncode(task.AssigneeNamesString ?? DefaultNaValue)}</td>");
                    // The due date is formatted in the caller's timeZone by
                    // FormatDateTimeWithTimeZone and is appended as returned, without encoding
                    // here.
                    html.Append($"<td>{FormatDateTimeWithTimeZone(task.DueDate, timeZone)}</td>");
                    html.Append($"<td>{WebUtility.HtmlEncode(task.CreatedByName ?? DefaultNaValue)}</td>");
                    html.Append($"<td>{WebUtility.HtmlEncode(task.TaskDescription ?? DefaultNaValue)}</td>");
                    html.Append($"<td>{WebUtility.HtmlEncode(task.TaskStatusName ?? DefaultNaValue)}</td>");
                    html.Append("</tr>");
                }
            }
            else
            {
                // No data available
                html.Append("<tr>");
                // The span of 8 matches the eight header cells, so adding or removing a column
                // means changing this number too.
                html.Append($"<td colspan='8'>{DefaultNaValue}</td>");
                html.Append("</tr>");
            }
            
            html.Append("</table>");
            html.Append("</div>");
            return html.ToString();
        }

        private static string FormatStandAloneChecks(IncidentSection section, Dictionary<int, string> userIdNameMap = null)
        {
            var html = new System.Text.StringBuilder();
            html.Append("<table class='section-table'>");
            // Each check becomes one row: an encoded label cell, then a value cell whose markup is
            // chosen by field.Type. Most type names are matched case-sensitively. Signature,
            // select, module-association and file are matched ignoring case, and any unmatched
            // type falls to the final plain-text branch.
            foreach (var field in section.Checks)
            {
                // This string is used only by the select branch.
                string value = field.Value?.ToString();
                html.Append("<tr>");
                html.Append($"<th style='width:30%; vertical-align:top; font-weight:bold;'>{WebUtility.HtmlEncode(field.Check)}</th>");
                html.Append($"<td>");
                if (field.Type == "checkbox")
                {
                    // A checkbox is ticked only when the value's text is exactly "1", so null,
                    // "true" or "0" all render unticked.
                    bool isChecked = field.Value?.ToString() == "1";
                    html.Append($"<input type='checkbox' {(isChecked ? "checked='checked'" : "")} disabled>");
                }
                else if (field.Type == "radiobutton")
                {
                    // "1" shows Yes and "0" shows NA. Anything else, including null, shows No; for
                    // example, a value of "2" renders as No.
                    string radioVal = field.Value?.ToString() == "1" ? "Yes" : field.Value?.ToString() == "0" ? "NA" : "No";
                    html.Append($"<strong>{radioVal}</strong>");
                }
                
                // Handle signature types - render signed user details
                else if (string.Equals(field.Type, "signature", StringComparison.OrdinalIgnoreCase) || 
                         string.Equals(field.Type, "signature with approval", StringComparison.OrdinalIgnoreCase))
                {
                    // This stays empty unless the signed user name is non-blank and the signed
                    // date is not null, in which case the NA fallback below is skipped. The date
                    // is printed with its own ToString and then encoded.
                    string signatureDisplay = string.Empty;
                    // Check if SignedUserName has a value (fully signed or partially signed)
                    if (!string.IsNullOrWhiteSpace(field.SignatureConfiguration?.SignedUserName))
                    {
                        if(field.SignatureConfiguration.SignedUserName != null && field.SignatureConfiguration.SignedDateAndTime != null)
                            signatureDisplay = $"Signed by {WebUtility.HtmlEncode(field.SignatureConfiguration.SignedUserName)} at {WebUtility.HtmlEncode(field.SignatureConfiguration.SignedDateAndTime.ToString())}.";                        
                    }
                    html.Append(string.IsNullOrWhiteSpace(signatureDisplay) ? DefaultNaValue : signatureDisplay);
                }
                else if (field.Type == "date")
                {
                    // The date, time and datetime branches pass the raw text to their format
                    // helpers and append the result without encoding it here.
                    html.Append(FormatDate(field.Value?.ToString()));
                }
                else if (field.Type == "time")
                {
                    html.Append(FormatTime(field.Value?.ToString()));
                }
                else if (field.Type == "datetime")
                {
                    html.Append(FormatDateTime(field.Value?.ToString()));
                }
                else if (field.Type == "multiselect")
                {
                    // The value is expected to be a JSON array of CheckOption, and a null value is
                    // read as "[]". Malformed JSON, or a JSON null, yields an empty list, so every
                    // box renders unticked instead of failing the export.
                    var selectedOptions = new List<CheckOption>();
                    try
                    {
                        selectedOptions = JsonConvert.DeserializeObject<List<CheckOption>>(field.Value?.ToString() ?? "[]") ?? new List<CheckOption>();
                    }
                    catch { selectedOptions = new List<CheckOption>(); }
                    if (field.CheckOptions != null && field.CheckOptions.Any())
                    {

                        html.Append("<table style='width:100%; border:0;'>");
                        foreach (var option in field.CheckOptions)
                        {
                            // Every configured option is listed, and an option is ticked when its
                            // OptionId appears in the stored selections. For example, with options
                            // 1, 2 and 3 and a value of [{"OptionId":2}], only the second box is
                            // ticked.
                            bool isChecked = selectedOptions.Any(o => o.OptionId == option.OptionId);
                            html.Append("<tr>");
                            html.AppendFormat("<td style='border:0; padding:2px;'><input type='checkbox' {0} disabled> {1}</td>", isChecked ? "checked='checked'" : "", WebUtility.HtmlEncode(option.OptionText));
                            html.Append("</tr>");
                        }
                        html.Append("</table>");
                    }
                    else
                    {
                        // Without configured options the cell shows NA, even if the stored value
                        // holds selections.
                        html.Append(DefaultNaValue);
                    }
                }
                else if (string.Equals(field.Type, "select", StringComparison.OrdinalIgnoreCase))
                {
                    // Use shared helper for single-value select display name
                    var displayValue = GetSelectDisplayValue(value);
                    // The select display text comes from GetSelectDisplayValue on the value's
                    // string form and is appended as returned.
                    html.Append(displayValue);
                }                
                else if (field.Type == "dynamicradiobutton" || field.Type == "radio")
                {
                    // For these radio types, "0" means not applicable and short-circuits to NA
                    // before any options are drawn.
                    if (field.Value?.ToString() == "0")
                    {
                        html.Append(DefaultNaValue);
                    }
                    else if (field.CheckOptions != null && field.CheckOptions.Any())
                    {
                        html.Append("<table style='width:100%; border:0;'>");
                        foreach (var option in field.CheckOptions)
                        {
                            // Options are matched by comparing the OptionId's text with the
                            // value's text. A value of "5" selects the option with OptionId 5,
                            // while a null value is compared against "" and so selects none.
                            bool isChecked = option.OptionId.ToString() == (field.Value?.ToString() ?? "");
                            html.Append("<tr>");
                            html.AppendFormat("<td style='border:0; padding:2px;'><input type='radio' {0} disabled> {1}</td>", isChecked ? "checked='checked'" : "", WebUtility.HtmlEncode(option.OptionText));
                            html.Append("</tr>");
                        }
                        html.Append("</table>");
                    }
                    else
                    {
                        html.Append(DefaultNaValue);
                    }
                }
                else if (field.Type == "table")
                {
                    // Render as HTML table for PDF
                    try
                    {                        
                        // Column definitions come from the configuration as dictionaries carrying
                        // "header" and "field" keys. Rows come from the value as dictionaries
                        // keyed by those field names. An exception while reading either one
                        // collapses the whole cell to NA in the catch below.
                        var columns = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(field.CheckConfiguration?.columnItems?.ToString() ?? "[]");                        
                        var rows = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(field.Value?.ToString() ?? "[]");
                        if (columns != null && columns.Any())
                        {
                            html.Append("<table class='inner-table' border='1' cellspacing='0' cellpadding='5'>");
                            html.Append("<tr>");
                            foreach (var col in columns)
                            {
                                // A column without a "header" key gets an empty header cell.
                                html.AppendFormat("<th>{0}</th>", WebUtility.HtmlEncode(col.ContainsKey("header") ? col["header"]?.ToString() : ""));
                            }
                            html.Append("</tr>");
                            if (rows != null && rows.Any())
                            {
                                for (int i = 0; i < rows.Count; i++)
                                {
                                    var dict = rows[i];
                                    html.Append("<tr>");
                                    foreach (var col in columns)
                                    {
                                        // A column without a "field" key keeps the NA default in
                                        // every row.
                                        string fieldKey = col.ContainsKey("field") ? col["field"]?.ToString() : "";
                                        string cell = DefaultNaValue;
                                        if (!string.IsNullOrEmpty(fieldKey))
                                        {
                                            if (fieldKey.Equals("sno", StringComparison.OrdinalIgnoreCase))
                                            {
                                                // An "sno" column shows the stored number when it is
                                                // non-blank, and otherwise shows the 1-based row
                                                // position. For example, the third row with an empty
                                                // sno shows "3".
                                                cell = dict.ContainsKey(fieldKey) && !string.IsNullOrWhiteSpace((dict[fieldKey]?.ToString() ?? "")) ? (dict[fieldKey]?.ToString() ?? "") : (i + 1).ToString();
                                            }
                                            else if (dict.ContainsKey(fieldKey))
                                            {
                                                // Other columns show NA when the key is missing or
                                                // its value is blank or whitespace.
                                                cell = !string.IsNullOrWhiteSpace((dict[fieldKey]?.ToString() ?? "")) ? (dict[fieldKey]?.ToString() ?? "") : DefaultNaValue;
                                            }
                                        }
                                        html.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(cell));
                                    }
                                    html.Append("</tr>");
                                }
                            }
                            else
                            {
                                // Show a single row of 'NA' if there are no data rows
                                html.Append("<tr>");
                                // With no data rows, one row of NA cells is written so the table
                                // keeps its full column count.
                                foreach (var col in columns)
                                {
                                    html.AppendFormat("<td>{0}</td>", DefaultNaValue);
                                }
                                html.Append("</tr>");
                            }
                            html.Append("</table>");
                        }
                        else
                        {
                            html.Append(DefaultNaValue);
                        }
                    }
                    catch
                    {
                        html.Append(DefaultNaValue);
                    }
                }
                else if (field.Type == "singleselect")
                {
                    // The value is converted to a JArray and only the first element's OptionText
                    // is used. The check label is repeated in bold before it. A null value leaves
                    // the cell empty.
                    if (field.Value != null)
                    {
                        dynamic selected = JArray.FromObject(field.Value)?.FirstOrDefault();
                        string selectedText = selected?["OptionText"]?.ToString() ?? string.Empty;
                        html.AppendFormat(
                            "<strong>{0}</strong>: {1}",
                            WebUtility.HtmlEncode(field.Check),
                            string.IsNullOrWhiteSpace(selectedText) ? DefaultNaValue : WebUtility.HtmlEncode(selectedText)
                        );
                    }
                }
                else if (string.Equals(field.Type, "module-association", StringComparison.OrdinalIgnoreCase))
                {
                    var moduleName = field.CheckConfiguration?.ModuleAssociationConfiguration?.targetModule ?? string.Empty;
                    // For the Users target module with a map supplied, stored ids are resolved to
                    // names by ResolveModuleAssociationUserNames and appended without encoding
                    // here. Any other module, or a missing map, prints the raw value text,
                    // encoded.
                    if (string.Equals(moduleName, "Users", StringComparison.OrdinalIgnoreCase) && userIdNameMap != null)
                    {
                        var userNames = ResolveModuleAssociationUserNames(field.Value, userIdNameMap);
                        html.Append(string.IsNullOrWhiteSpace(userNames) ? DefaultNaValue : userNames);
                    }
                    else
                    {
                        html.Append(string.IsNullOrWhiteSpace(field.Value?.ToString()) ? DefaultNaValue : WebUtility.HtmlEncode(field.Value.ToString()));
                    }
                }
                else if (string.Equals(field.Type, "file", StringComparison.OrdinalIgnoreCase))
                {
                    // File-type checks delegate all markup to RenderFileAttachments, which
                    // receives the raw value.
                    html.Append(RenderFileAttachments(field.Value));
                }
                else
                {
                    // Encoding runs before newlines become <br>. Doing the replacement first would
                    // turn the tags into escaped text, so multi-line answers keep their line
                    // breaks without letting stored markup through.
                    string fieldValue = string.IsNullOrWhiteSpace(field.Value?.ToString()) ? DefaultNaValue : WebUtility.HtmlEncode(field.Value.ToString()).Replace("\n", "<br>");
                    html.Append(fieldValue);
                }
                html.Append("</td>");
                html.Append("</tr>");
            }
            html.Append("</table>");
            // Section-level attachments
            if (section.SectionFiles != null && section.SectionFiles.Any())
            {
                // The media server base from app settings is prefixed to each stored path, and a
                // missing setting leaves the paths relative. Backslashes become forward slashes,
                // so a base of "M/" with a path of "x\y.png" gives "M/x/y.png".
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? "";
                html.Append("<table class='attachments'>");
                html.Append("<tr><th>Attachments</th></tr>");
                html.Append("<tr><td>");
                html.Append("<div class='image-grid-container'>");
                // This first pass collects only images into one grid row, so images always appear
                // above other files whatever their stored order. The image test ignores case, and
                // a null FileType counts as a non-image.
                foreach (var file in section.SectionFiles)
                {
                    var src = $"{mediaServerUrl}{file.Value}".Replace("\\", "/");
                    if (file.FileType?.ToLower() == "image")
                    {
                        html.AppendFormat("<a href='{0}' target='_blank'><img src='{0}' alt='Image' class='image-grid'></a>", WebUtility.HtmlEncode(src));
                    }                    
                }
                html.Append("</div></td></tr>");
                // This second pass lists each non-image file on its own row as a link. The link
                // text comes from GetDisplayFileName applied to the full URL.
                foreach (var file in section.SectionFiles)
                {
                    var src = $"{mediaServerUrl}{file.Value}".Replace("\\", "/");
                    var fileName = GetDisplayFileName(src);
                    // Non-image files are listed each in a line
                    if (file.FileType?.ToLower() != "image")
                    {
                        html.Append("<tr><td>");
                        html.AppendFormat("<a href='{0}' target='_blank' class='attachment-link'>{1}</a>", WebUtility.HtmlEncode(src), WebUtility.HtmlEncode(fileName));
                        html.Append("</td></tr>");
                    }                    
                }
                html.Append("</table>");
            }
            return html.ToString();
        }        
    }
}

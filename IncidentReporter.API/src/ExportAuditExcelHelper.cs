/*
 * Builds an in-memory Excel workbook from an audit record and its checklist JSON, then returns the
 * file as bytes, in one of two layouts. ExportAuditExcel writes the audit details first and then a
 * wide grid. The grid's columns are the distinct check names found in non-main sections, and the
 * score check is spread across one column per option plus a score-obtained column.
 * ExportAuditExcelWithoutRating writes a fixed seven-column marks table and places header-section
 * fields beside the audit details. It hands special sections to the Try* renderers, which advance
 * a shared row counter by ref and return false so the generic row path runs instead. The remaining
 * private helpers read values out of check tokens (option text, dates, numbers, layout positions)
 * and format them for cells or formulas.
 */
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Has no fields, so no state is shared between calls; each export builds, fills and disposes its
/// own package and worksheet.
/// </summary>
public static class ExportAuditExcelHelper
{
    /// <summary>
    /// Generate audit report excel
    /// </summary>
    /// <param name="audit"></param>
    /// <param name="checksJson"></param>
    /// <returns></returns>
    public static byte[] ExportAuditExcel(AuditDTO audit, JToken checksJson)
    {
        // Sheet layout is a title in row 1, audit details from row 3, one blank row, a two-row
        // table header, then one row per section. The package is disposed when the block exits, so
        // the bytes must be taken inside it, as the final return does.
        using (var package = new OfficeOpenXml.ExcelPackage())
        {
            var worksheet = package.Workbook.Worksheets.Add("Audit Report");
            // currentRow is the single write cursor for the whole sheet. Each block advances it
            // past its last row, so the table's starting row depends on how many of the optional
            // detail rows (scope, leads, auditees) were written.
            int currentRow = 1;
            worksheet.Cells[currentRow, 1].Value = "Audit Report";
            // Merges A1:B1 so the title spans the label and value columns of the details block
            // below.
            worksheet.Cells[currentRow, 1, currentRow, 2].Merge = true;
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 1].Style.Font.Size = 16;
            worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            worksheet.Cells[currentRow, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            worksheet.Cells[currentRow, 1].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
            currentRow += 2;
            worksheet.Cells[currentRow, 1].Value = "Audit Name:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.Name;
            currentRow++;
            worksheet.Cells[currentRow, 1].Value = "Audit Type:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.AuditTypeName;
            currentRow++;
            worksheet.Cells[currentRow, 1].Value = "Audit Status:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.StatusName;
            currentRow++;
            worksheet.Cells[currentRow, 1].Value = "Site:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.SiteName;
            currentRow++;
            worksheet.Cells[currentRow, 1].Value = "Date of Audit:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            // Both dates share one cell as a range, each formatted day-month-abbreviation-year.
            worksheet.Cells[currentRow, 2].Value = string.Format("{0:dd-MMM-yyyy} to {1:dd-MMM-yyyy}", audit.StartDate, audit.EndDate);
            currentRow++;
            worksheet.Cells[currentRow, 1].Value = "Audit By:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.CreatedByName;
            currentRow++;
            // Scope is skipped for null, empty or whitespace-only text. The leads and auditees
            // rows below test only null or empty, so a value made of spaces still produces those
            // rows.
            if (!string.IsNullOrWhiteSpace(audit.Scope))
            {
                worksheet.Cells[currentRow, 1].Value = "Audit Scope:";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 2].Value = audit.Scope;
                currentRow++;
            }
            worksheet.Cells[currentRow, 1].Value = "Auditors:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.AllAuditorNames;
            currentRow++;
            if (!string.IsNullOrEmpty(audit.AllAuditLeadsNames))
            {
                worksheet.Cells[currentRow, 1].Value = "Audit Leads:";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 2].Value = audit.AllAuditLeadsNames;
                currentRow++;
            }
            if (!string.IsNullOrEmpty(audit.AllAuditeesNames))
            {
                worksheet.Cells[currentRow, 1].Value = "Auditees:";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 2].Value = audit.AllAuditeesNames;
                currentRow++;
            }
            worksheet.Cells[currentRow, 1].Value = "Final Audit Rating:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.AuditRating;
            // Adding two leaves one blank row between the final rating and the table header.
            currentRow += 2;
            // Build the checks list
            var sectionList = checksJson["Sections"]?.Children() ?? Enumerable.Empty<JToken>();
            var checkList = new List<JToken>();
            foreach (var section in sectionList)
            {
                // Written as "not equal to true" so that sections whose IsMainSection is missing,
                // null or false all count as sub-sections and feed the column list; only an
                // explicit true marks a main section, which contributes no columns.
                if (!(section["IsMainSection"]?.Value<bool>() == true))
                {
                    var innerChecks = section["Checks"];
                    if (innerChecks != null)
                    {
                        foreach (var check in innerChecks.Children())
                        {
                            checkList.Add(check);
                        }
                    }
                }
            }
            // De-duplicate any repeated checks that might have been added by data anomalies
            var deduped = new Dictionary<string, JToken>();
            // Keyed on the Check name, so the first check with a given name wins and later ones
            // are dropped, even if they come from other sections with a different type or options.
            // Checks with a missing or empty name are discarded here and never get a column. The
            // column order below comes from enumerating this dictionary's values.
            foreach (var chk in checkList)
            {
                var key = chk["Check"]?.ToString() ?? string.Empty;
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }
                if (!deduped.ContainsKey(key))
                {
                    deduped[key] = chk;
                }
            }
            checkList = deduped.Values.ToList();
            // Find the score check and its options
            JToken scoreCheck = null;
            // Only the first check whose Type equals score, ignoring case, becomes the score
            // check. Its option list alone sets the width of the score block for every section.
            foreach (var chk in checkList)
            {
                var type = chk["Type"]?.ToString();
                if (type != null && string.Equals(type, "score", StringComparison.OrdinalIgnoreCase))
                {
                    scoreCheck = chk;
                    break;
                }
            }
            string scoreCheckName = null;
            if (scoreCheck != null)
            {
                scoreCheckName = scoreCheck["Check"]?.ToString();
            }
            string ratingCheckName = null;
            // Likewise, only the first rating-type check's name is kept. It is used solely to move
            // that column behind the score block.
            foreach (var chk in checkList)
            {
                var type = chk["Type"]?.ToString();
                if (type != null && string.Equals(type, "rating", StringComparison.OrdinalIgnoreCase))
                {
                    ratingCheckName = chk["Check"]?.ToString();
                    break;
                }
            }
            // --- Build columns for excel header ---
            int scoreOptionCount = 0;
            // The option count is the number of columns reserved for option labels. One more
            // column is added after them for the score obtained.
            if (scoreCheck != null)
            {
                var scoreOptions = scoreCheck["CheckOptions"];
                if (scoreOptions != null)
                    scoreOptionCount = scoreOptions.Children().Count();
            }
            // These two fixed columns take positions 1 and 2. That is why every data cell below is
            // written at remainingChecks index + 3.
            var columns = new List<string> { "Clause No", "Requirement" };
            var remainingChecks = new List<string>();
            foreach (var check in checkList)
            {
                var name = check["Check"]?.ToString();
                if (name != null)
                    remainingChecks.Add(name);
            }
            // Move the rating column behind the score option columns
            if (!string.IsNullOrEmpty(scoreCheckName))
            {
                // The rating name is removed first and the score is then looked up again, so the
                // rating lands after the score block wherever it started. Example with three
                // options and checks Observation, Rating, Score: removal gives [Observation,
                // Score], scoreIdx is 1, blanks are inserted at 2 to 4, and Rating at 5. With no
                // score check this block is skipped and the rating keeps its first-seen place.
                remainingChecks.Remove(ratingCheckName);
                int scoreIdx = remainingChecks.IndexOf(scoreCheckName);
                if (scoreIdx >= 0)
                {
                    // Insert as many empty strings as there are options (excluding score)
                    for (int i = 0; i < scoreOptionCount; i++)
                        remainingChecks.Insert(scoreIdx + 1 + i, "");
                    // Insert the rating check name right after the options (or score if no options)
                    if (ratingCheckName != null)
                        remainingChecks.Insert(scoreIdx + 1 + scoreOptionCount, ratingCheckName);
                }
            }
            // Attachments is always the last column, after every check column and placeholder.
            columns.AddRange(remainingChecks);
            columns.Add("Attachments");
            int headerRow = currentRow;
            // Positions are 1-based (list index + 1), and -1 marks absence and is tested as > 0
            // below. In the example the columns are Clause No, Requirement, Observation, Score,
            // three blanks, Rating, Attachments. So scoreColStart is 4 and attachmentsColStart is
            // 9.
            int scoreColStart = scoreCheckName != null ? columns.IndexOf(scoreCheckName) + 1 : -1;
            int ratingColStart = !string.IsNullOrEmpty(ratingCheckName) ? columns.IndexOf(ratingCheckName) + 1 : -1;
            int attachmentsColStart = columns.IndexOf("Attachments") + 1;
            // Write header
            for (int i = 0; i < columns.Count; i++)
            {
                var cell = worksheet.Cells[currentRow, i + 1];
                cell.Style.Font.Bold = true;
                cell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                cell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                // The score header covers the score column plus its blank placeholders and is one
                // row high, leaving the row below for option labels; in the example it merges
                // columns 4 to 7. Advancing i past the merged range keeps the blank placeholder
                // names from being written as headers of their own.
                if (scoreColStart > 0 && i + 1 == scoreColStart)
                {
                    // Merge for score cell
                    int scoreCellCount = scoreOptionCount + 1;
                    worksheet.Cells[currentRow, scoreColStart, currentRow, scoreColStart + scoreCellCount - 1].Merge = true;
                    worksheet.Cells[currentRow, scoreColStart].Value = scoreCheckName;
                    worksheet.Cells[currentRow, scoreColStart].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                    i += scoreCellCount - 1; // Skip merged columns
                }
                else
                {
                    // Every other header is merged down over both header rows, so it sits level
                    // with the merged score header and its sub-row of option labels.
                    worksheet.Cells[currentRow, i + 1, currentRow + 1, i + 1].Merge = true;
                    cell.Value = columns[i];
                    cell.Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                }
            }
            // Moves to the second header row, which only the score block writes into.
            currentRow++;
            // --- Insert score option names below Score Obtained header ---
            if (scoreColStart > 0 && scoreCheck != null)
            {
                var scoreOptions = scoreCheck["CheckOptions"];
                if (scoreOptions != null)
                {
                    var optionsList = scoreOptions.Children().ToList();
                    for (int i = 0; i < optionsList.Count; i++)
                    {
                        var optionText = optionsList[i]["OptionText"]?.ToString() ?? string.Empty;
                        // Keep only the leading number or NC of each option (e.g., "1. NC" -> "1", "NC - 0" -> "NC")
                        string cleanedOption = System.Text.RegularExpressions.Regex.Replace(optionText, @"^\s*(NC|N\.C\.|\d+)\s*[\-\.\–\)]?\s*(.*)", "$1");
                        var cell = worksheet.Cells[currentRow, scoreColStart + i];
                        cell.Value = cleanedOption;
                        cell.Style.Font.Bold = true;
                        cell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        // Alternating fills make adjacent option columns easy to tell apart.
                        cell.Style.Fill.BackgroundColor.SetColor(i % 2 == 0 ? Color.LightYellow : Color.LemonChiffon);
                    }
                    // Add 'Score Obtained' header next to last option
                    int scoreObtainedCol = scoreColStart + optionsList.Count;
                    var kpiCell = worksheet.Cells[currentRow, scoreObtainedCol];
                    kpiCell.Value = "Score Obtained";
                    kpiCell.Style.Font.Bold = true;
                    kpiCell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                    kpiCell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    kpiCell.Style.Fill.BackgroundColor.SetColor(Color.LightYellow);
                }
            }
            // Data rows start directly under the second header row.
            currentRow++;
            // Write sections and values
            int serialNo = 1;
            foreach (var section in sectionList)
            {
                var isMainSection = section["IsMainSection"];
                if (isMainSection != null && isMainSection.Value<bool>() == true)
                {
                    worksheet.Cells[currentRow, 1].Value = serialNo++;
                    var enteredName = section["SectionName"];
                    worksheet.Cells[currentRow, 2].Value = enteredName != null ? enteredName.ToString() : string.Empty;
                    // With a score block, mergeEnd is the last option column, and the section name
                    // is merged from column 2 up to the column before it. In the example
                    // (scoreColStart 4, three options) mergeEnd is 6, so columns 2 to 5 are
                    // merged.
                    int mergeEnd = scoreColStart > 0 ? scoreColStart + scoreOptionCount - 1 : 2;
                    worksheet.Cells[currentRow, 2, currentRow, mergeEnd - 1].Merge = true;
                    worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                    // Uses the sheet's used width so far, which already includes the header row,
                    // so the blue band spans the full table. columns.Count is used only if nothing
                    // has been written yet.
                    int maxCol = worksheet.Dimension != null ? worksheet.Dimension.Columns : columns.Count;
                    worksheet.Cells[currentRow, 1, currentRow, maxCol].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    worksheet.Cells[currentRow, 1, currentRow, maxCol].Style.Fill.BackgroundColor.SetColor(Color.LightBlue);
                    // Add 'Average Rating' header next to score option columns
                    int scoreOptionsCount = 0;
                    if (scoreCheck != null)
                    {
                        var scoreOptions = scoreCheck["CheckOptions"];
                        if (scoreOptions != null)
                        {
                            scoreOptionsCount = scoreOptions.Children().Count();
                        }
                    }
                    // With a score block this is the Score Obtained column. In the example it is
                    // 7, so the "Average Rating" label goes in column 6 and the section's rating
                    // in column 7. Without one it is mergeEnd + 2, giving label column 3 and value
                    // column 4.
                    int averageRatingCol = scoreColStart > 0 ? scoreColStart + scoreOptionsCount : mergeEnd + 2;
                    worksheet.Cells[currentRow, averageRatingCol - 1].Value = "Average Rating";
                    worksheet.Cells[currentRow, averageRatingCol - 1].Style.Font.Bold = true;
                    worksheet.Cells[currentRow, averageRatingCol - 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                    // Populate the rating value in the main section row
                    var mainSectionChecks = section["Checks"];
                    if (mainSectionChecks != null)
                    {
                        // Only the first rating-type check of the main section is read. A rating
                        // check with no Value leaves the cell empty but still ends the search.
                        foreach (var check in mainSectionChecks.Children())
                        {
                            var checkType = check["Type"];
                            if (checkType != null && string.Equals(checkType.ToString(), "rating", StringComparison.OrdinalIgnoreCase))
                            {
                                var ratingValue = check["Value"];
                                if (ratingValue != null)
                                {
                                    worksheet.Cells[currentRow, averageRatingCol].Value = ratingValue.ToString();
                                }
                                break;
                            }
                        }
                    }
                    currentRow++;
                }
                else
                {
                    var nameVal = section["SectionName"];
                    string sectionName = nameVal != null ? nameVal.ToString() : string.Empty;
                    // Split a leading clause number from the section name
                    // e.g. "1.1 ABC" -> group 1 = "1.1", group 3 = "ABC"
                    string sectionSerial = string.Empty;
                    string sectionCleanName = sectionName;
                    // Example: "4.2.1 Fire exits" gives "4.2.1" and "Fire exits". Group 2 holds
                    // only the last repeated ".digits" part, which is why the name is taken from
                    // group 3.
                    var match = System.Text.RegularExpressions.Regex.Match(sectionName, @"^(\d+(\.\d+)*)\s*(.*)");
                    if (match.Success)
                    {
                        sectionSerial = match.Groups[1].Value;
                        sectionCleanName = match.Groups[3].Value;
                    }
                    else
                    {
                        // Here serialNo is one past the last main section's number and is not
                        // advanced. So every unnumbered sub-section after main section 1 shows 2.
                        sectionSerial = serialNo.ToString();
                    }
                    worksheet.Cells[currentRow, 1].Value = sectionSerial;
                    worksheet.Cells[currentRow, 2].Value = sectionCleanName;
                    var innerChecks = section["Checks"];
                    var checks = innerChecks != null ? innerChecks.Children().ToList() : new List<JToken>();
                    // Walks the column list rather than the section's checks, so each cell lands
                    // under its header. Placeholder and unmatched columns get an empty value.
                    for (int colIdx = 0; colIdx < remainingChecks.Count; colIdx++)
                    {
                        var colName = remainingChecks[colIdx];
                        JToken matchedCheck = null;
                        // Matching is by exact, case-sensitive Check name, and only the first
                        // check with that name in this section is used.
                        foreach (var c in checks)
                        {
                            var checkName = c["Check"];
                            if (checkName != null && checkName.ToString() == colName)
                            {
                                matchedCheck = c;
                                break;
                            }
                        }
                        if (matchedCheck != null)
                        {
                            var type = matchedCheck["Type"];
                            string typeStr = type != null ? type.ToString() : string.Empty;
                            // Type comparisons here are exact strings. Radio-button values hold an
                            // option id, which GetOptionText turns into the option's text.
                            if (typeStr == "dynamicradiobutton" || typeStr == "radiobutton")
                            {
                                worksheet.Cells[currentRow, colIdx + 3].Value = GetOptionText(matchedCheck);
                            }
                            else if (typeStr == "score")
                            {
                                var scoreOptions = matchedCheck["CheckOptions"];
                                if (scoreOptions != null)
                                {
                                    // Option texts come from this section's own score check, one
                                    // per column from the score column onward. The header block
                                    // was sized from the first score check's options, so both need
                                    // the same count for the cells to sit under their headers.
                                    var optionsList = scoreOptions.Children().ToList();
                                    if (optionsList.Count > 0)
                                    {
                                        for (int i = 0; i < optionsList.Count; i++)
                                        {
                                            var optionText = optionsList[i]["OptionText"]?.ToString() ?? string.Empty;
                                            // Clean leading numbers from options (e.g., "1 - NC" -> "NC", "2 - 60" -> "60")
                                            string cleanedOption = System.Text.RegularExpressions.Regex.Replace(optionText, @"^\s*(NC|N\.C\.|\d+)\s*[\-\.\–\)]\s*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                            worksheet.Cells[currentRow, colIdx + 3 + i].Value = cleanedOption.Trim();
                                            worksheet.Cells[currentRow, colIdx + 3 + i].Style.WrapText = true;
                                            worksheet.Cells[currentRow, colIdx + 3 + i].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                                        }
                                        // Score obtained value is placed right after the last score option
                                        int scoreObtainedCol = colIdx + 3 + optionsList.Count;
                                        string scoreObtainedVal = string.Empty;
                                        var scoreValue = matchedCheck["Value"];
                                        if (scoreValue != null)
                                        {
                                            try
                                            {
                                                // If Value is an array of selected options, extract the score number from its OptionText
                                                var selectedArray = scoreValue as Newtonsoft.Json.Linq.JArray;
                                                if (selectedArray != null && selectedArray.Count > 0)
                                                {
                                                    var first = selectedArray.First;
                                                    var optText = first["OptionText"]?.ToString() ?? string.Empty;
                                                    if (!string.IsNullOrWhiteSpace(optText))
                                                    {
                                                        var m = System.Text.RegularExpressions.Regex.Match(optText, @"^\s*(\d+)");
                                                        if (m.Success)
                                                            scoreObtainedVal = m.Groups[1].Value;
                                                    }
                                                }
                                                else
                                                {
                                                    // Value might be a plain number or string
                                                    scoreObtainedVal = scoreValue.ToString();
                                                }
                                            }
                                            catch
                                            {
                                                // Any exception while reading the value leaves an
                                                // empty cell rather than stopping the whole export.
                                                scoreObtainedVal = string.Empty;
                                            }
                                            worksheet.Cells[currentRow, scoreObtainedCol].Value = scoreObtainedVal;
                                            worksheet.Cells[currentRow, scoreObtainedCol].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                                        }
                                        // With three options at colIdx 1, options go to columns 4
                                        // to 6 and the score to 7. Adding 3 here plus the loop's
                                        // own increment moves colIdx to 5, the Rating column
                                        // (column 8). With no options nothing is written and
                                        // colIdx is not shifted.
                                        colIdx += optionsList.Count; // skip the options columns (score obtained handled in its own column)
                                    }
                                }
                            }
                            else if (typeStr == "rating")
                            {
                                var ratingValue = matchedCheck["Value"];
                                worksheet.Cells[currentRow, colIdx + 3].Value = ratingValue != null ? ratingValue.ToString() : string.Empty;
                            }
                            else if (typeStr == "date")
                            {
                                worksheet.Cells[currentRow, colIdx + 3].Value = GetDateValue(matchedCheck);
                            }
                            else
                            {
                                var val = matchedCheck["Value"];
                                worksheet.Cells[currentRow, colIdx + 3].Value = val != null ? val.ToString() : string.Empty;
                            }
                        }
                        else
                        {
                            // No check of that name in this section: the cell is written empty, so
                            // the row still spans every column.
                            worksheet.Cells[currentRow, colIdx + 3].Value = string.Empty;
                        }
                    }
                    // Fetch MEDIA_SERVER_URL from config
                    string baseUrl = System.Configuration.ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;
                    // Add section-level attachments
                    var sectionFiles = section["SectionFiles"];
                    if (sectionFiles != null)
                    {
                        var fileList = sectionFiles.Children().ToList();
                        if (fileList.Count > 0)
                        {
                            List<string> attachments = new List<string>();
                            foreach (var file in fileList)
                            {
                                var val = file["Value"];
                                if (val != null)
                                {
                                    string path = val.ToString();
                                    if (!string.IsNullOrEmpty(path))
                                    {
                                        // Only leading slashes and backslashes are removed, and
                                        // inner backslashes stay. For example, \docs\a.jpg becomes
                                        // base + "/docs\a.jpg". All paths in the section are
                                        // joined with ", " in the one Attachments cell.
                                        path = path.TrimStart('\\', '/');
                                        attachments.Add(baseUrl + "/" + path);
                                    }
                                }
                            }
                            string attachmentText = string.Join(", ", attachments.ToArray());
                            worksheet.Cells[currentRow, attachmentsColStart].Value = attachmentText;
                        }
                        else
                        {
                            worksheet.Cells[currentRow, attachmentsColStart].Value = string.Empty;
                        }
                    }
                    else
                    {
                        worksheet.Cells[currentRow, attachmentsColStart].Value = string.Empty;
                    }
                    currentRow++;
                }
            }
            // Autofit columns
            worksheet.Cells[1, 1, currentRow - 1, columns.Count].AutoFitColumns();
            // Add borders to the entire table
            var tableRange = worksheet.Cells[headerRow, 1, currentRow - 1, columns.Count];
            tableRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            // Convert to byte array
            return package.GetAsByteArray();
        }
    }

    /// <summary>
    /// Generate an audit excel report without the rating value
    /// </summary>
    /// <param name="audit"></param>
    /// <param name="checksJson"></param>
    /// <param name="enableAuditNumberInsteadOfName"></param>
    /// <returns></returns>
    public static byte[] ExportAuditExcelWithoutRating(AuditDTO audit, JToken checksJson, bool enableAuditNumberInsteadOfName)
    {
        // Layout: title, audit details in columns 1–2 with header-section fields in columns 4–5
        // beside them, then a seven-column table. In the table, main sections become green banners
        // and other sections become question rows, performance-rating blocks or repeated-layout
        // tables.
        using (var package = new OfficeOpenXml.ExcelPackage())
        {
            var worksheet = package.Workbook.Worksheets.Add("Audit Report");

            // Title
            int currentRow = 1;
            worksheet.Cells[currentRow, 1].Value = "Audit Report";
            // The title spans columns 1 to 6.
            worksheet.Cells[currentRow, 1, currentRow, 6].Merge = true;
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 1].Style.Font.Size = 16;
            worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            worksheet.Cells[currentRow, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            worksheet.Cells[currentRow, 1].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
            currentRow += 2;

            // Header information
            int auditTeamRowStart = currentRow;
            // The flag changes only the label text. The cell still shows audit.Name.
            worksheet.Cells[currentRow, 1].Value = enableAuditNumberInsteadOfName ? "Audit Number:" : "Audit Name:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.Name;
            currentRow++;
            worksheet.Cells[currentRow, 1].Value = "Audit Type:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.AuditTypeName;
            currentRow++;
            worksheet.Cells[currentRow, 1].Value = "Audit Status:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.StatusName;
            currentRow++;
            worksheet.Cells[currentRow, 1].Value = "Site:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.SiteName;
            currentRow++;
            worksheet.Cells[currentRow, 1].Value = "Date of Audit:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = string.Format("{0:dd-MMM-yyyy} to {1:dd-MMM-yyyy}", audit.StartDate, audit.EndDate);
            currentRow++;
            worksheet.Cells[currentRow, 1].Value = "Audit By:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.CreatedByName;
            currentRow++;
            // Audit team (labelled "Auditors" or "Audit Team" depending on the flag).
            worksheet.Cells[currentRow, 1].Value = enableAuditNumberInsteadOfName ? "Audit Team:" : "Auditors:";
            worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
            worksheet.Cells[currentRow, 2].Value = audit.AllAuditorNames;
            currentRow++;
            if (!string.IsNullOrWhiteSpace(audit.Scope))
            {
                worksheet.Cells[currentRow, 1].Value = "Audit Scope:";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 2].Value = audit.Scope;
                currentRow++;
            }
            if (!string.IsNullOrEmpty(audit.AllAuditLeadsNames))
            {
                worksheet.Cells[currentRow, 1].Value = "Audit Leads:";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 2].Value = audit.AllAuditLeadsNames;
                currentRow++;
            }
            if (!string.IsNullOrEmpty(audit.AllAuditeesNames))
            {
                worksheet.Cells[currentRow, 1].Value = "Auditees:";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 2].Value = audit.AllAuditeesNames;
                currentRow++;
            }
            // Only show final rating if not null
            if (audit.AuditRating != null && audit.AuditRating.HasValue)
            {
                worksheet.Cells[currentRow, 1].Value = "Final Audit Rating:";
                worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                worksheet.Cells[currentRow, 2].Value = audit.AuditRating;
                worksheet.Cells[currentRow, 2].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
            }

            int auditTeamRowEnd = currentRow;
            // Rewinds to the first details row so the header-section fields fill columns 4–5
            // alongside the details instead of below them.
            currentRow = auditTeamRowStart;
            // Header information end
            var sectionList = checksJson["Sections"]?.Children() ?? Enumerable.Empty<JToken>();

            // Filter the section with SectionId = 0
            JToken headerSection = null;
            // The first section whose SectionId is 0 is the header section. The table loop below
            // skips every such section.
            foreach (var section in sectionList)
            {
                var sectionId = section["SectionId"];
                if (sectionId != null && sectionId.Value<int>() == 0)
                {
                    headerSection = section;
                    break;
                }
            }
            if (headerSection != null)
            {
                var checks = headerSection["Checks"];
                if (checks != null)
                {
                    // Filter checks with Type = "freetext", "number", or "text"
                    var filteredChecks = new List<JToken>();
                    foreach (var c in checks.Children())
                    {
                        var typeToken = c["Type"];
                        if (typeToken != null)
                        {
                            string type = typeToken.ToString();
                            // Only these three exact, lowercase types are shown. Other header
                            // checks, such as dates or options, are left out of the sheet.
                            if (type == "freetext" || type == "number" || type == "text")
                            {
                                filteredChecks.Add(c);
                            }
                        }
                    }

                    foreach (var check in filteredChecks)
                    {
                        var checkToken = check["Check"];
                        string checkStr = checkToken != null ? checkToken.ToString() : string.Empty;
                        // Each field takes one row: its label with a colon in column 4 and its
                        // value in column 5.
                        worksheet.Cells[currentRow, 4].Value = checkStr + ":";
                        worksheet.Cells[currentRow, 4].Style.Font.Bold = true;

                        var valueToken = check["Value"];
                        worksheet.Cells[currentRow, 5].Value = valueToken != null ? valueToken.ToString() : string.Empty;
                        worksheet.Cells[currentRow, 5].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;

                        currentRow++;
                    }
                }
            }
            // Ensure currentRow is past both the audit details and the team block.
            currentRow = Math.Max(currentRow, auditTeamRowEnd);
            // Example: details fill rows 3 to 11 with the rating on 11 (auditTeamRowEnd 11), and
            // four header fields fill rows 3 to 6 (currentRow 7). The larger value is 11, and the
            // table header goes on row 13, leaving row 12 blank.
            currentRow += 2;
            // Header rows for checks
            int tableHeaderRow = currentRow;
            int col = 1;
            // The seven columns are fixed in this order. Data rows, the totals row, the helper
            // renderers, the widths and the final borders all address them by position.
            worksheet.Cells[currentRow, col++].Value = "S. No.";
            worksheet.Cells[currentRow, col++].Value = "Audit Question";
            worksheet.Cells[currentRow, col++].Value = "Max. Marks";
            worksheet.Cells[currentRow, col++].Value = "Obtained Marks";
            worksheet.Cells[currentRow, col++].Value = "Marks %";
            worksheet.Cells[currentRow, col++].Value = "Remarks";
            worksheet.Cells[currentRow, col++].Value = "Attachments";
            for (int i = 1; i < col; i++)
            {
                worksheet.Cells[currentRow, i].Style.Font.Bold = true;
                worksheet.Cells[currentRow, i].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                worksheet.Cells[currentRow, i].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                worksheet.Cells[currentRow, i].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                worksheet.Cells[currentRow, i].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
            }
            currentRow++;

            int serialNo = 1;
            // Read once and reused for every attachment link in the table.
            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;
            // Materialised into a list so that TryGetCrossAuditSummaryTotals can look ahead by
            // index from the current section.
            var sectionListArr = sectionList.ToList();
            for (int sectionIndex = 0; sectionIndex < sectionListArr.Count; sectionIndex++)
            {
                var section = sectionListArr[sectionIndex];
                var sectionId = section["SectionId"];
                // The header section was already shown beside the audit details, so it is left out
                // of the table.
                if (sectionId != null && sectionId.Value<int>() == 0) continue; // Skip section with SectionId == 0

                var isMainSection = section["IsMainSection"];
                if (isMainSection != null && isMainSection.Value<bool>() == true)
                {
                    var sectionNameToken = section["SectionName"];
                    string sectionNameStr = sectionNameToken != null ? sectionNameToken.ToString() : string.Empty;
                    // Matched after trimming and ignoring case, so " cross AUDIT summary " also
                    // qualifies.
                    bool isCrossAuditSummarySection = string.Equals(sectionNameStr.Trim(), "Cross audit Summary", StringComparison.OrdinalIgnoreCase);
                    if (isCrossAuditSummarySection)
                    {
                        // Leaves a blank row. The totals row, when any totals are found, is
                        // written above this section's own banner, not below it.
                        currentRow++;
                        double crossAuditSummaryTotalMarks;
                        double crossAuditSummaryObtainedMarks;
                        // Summing starts at the section after this one and stops at the next main
                        // section, so only this summary's sub-sections count.
                        if (TryGetCrossAuditSummaryTotals(sectionListArr, sectionIndex + 1, out crossAuditSummaryTotalMarks, out crossAuditSummaryObtainedMarks))
                        {
                            RenderCrossAuditTotalsRow(worksheet, currentRow, crossAuditSummaryTotalMarks, crossAuditSummaryObtainedMarks);
                            currentRow++;
                        }
                    }
                    // Main section row
                    worksheet.Cells[currentRow, 1].Value = sectionNameStr;
                    // The banner merges all seven columns. Only the cross-audit summary banner is
                    // centred; others are left-aligned.
                    worksheet.Cells[currentRow, 1, currentRow, 7].Merge = true;
                    worksheet.Cells[currentRow, 1, currentRow, 7].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    worksheet.Cells[currentRow, 1, currentRow, 7].Style.Fill.BackgroundColor.SetColor(Color.LightGreen);
                    worksheet.Cells[currentRow, 1].Style.Font.Bold = true;
                    worksheet.Cells[currentRow, 1].Style.HorizontalAlignment = isCrossAuditSummarySection
                        ? OfficeOpenXml.Style.ExcelHorizontalAlignment.Center
                        : OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
                    worksheet.Cells[currentRow, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                    currentRow++;
                }
                else
                {
                    // Sub-section row
                    var sectionNameToken = section["SectionName"];
                    string sectionNameStr = sectionNameToken != null ? sectionNameToken.ToString() : string.Empty;
                    var checks = section["Checks"];
                    var checkList = checks != null ? checks.Children().ToList() : new List<JToken>();

                    // Performance rating is tried first and handles only that named section; the
                    // repeated-layout renderer handles only unnamed sections. Each advances
                    // currentRow itself and returns true after writing. On false, currentRow is
                    // untouched and the generic question row below is used.
                    if (TryRenderPerformanceRatingSection(worksheet, ref currentRow, sectionNameStr, checkList))
                    {
                        continue;
                    }

                    if (TryRenderRepeatedColumnLayoutSection(worksheet, ref currentRow, sectionNameStr, checkList))
                    {
                        continue;
                    }

                    JToken checkMax = null, checkObtained = null, checkRemarks = null;
                    var sectionType = section["SectionType"];
                    // Equation sections find their marks by label only. Other sections also
                    // require the matching Type.
                    bool isEquationSection = sectionType != null && string.Equals(sectionType.ToString(), "equation", StringComparison.OrdinalIgnoreCase);
                    JToken checkMarksPercentage = null;

                    // For equation sections, identify by check content instead of section name
                    if (isEquationSection)
                    {
                        foreach (var check in checkList)
                        {
                            var type = check["Type"];
                            var checkName = check["Check"];
                            if (type != null && checkName != null)
                            {
                                string typeStr = type.ToString();
                                string checkStr = checkName.ToString();

                                // Later matches overwrite earlier ones here, so the last matching
                                // check fills each slot. The "%" test comes before the plain test
                                // because a percentage label also contains "Total Obtained Marks".
                                // So "Total Obtained Marks %" fills Marks % and "Total Obtained
                                // Marks" fills Obtained. Contains is case-sensitive.
                                if (typeStr == "equation")
                                {
                                    if (checkStr.Contains("Total Max"))
                                    {
                                        checkMax = check;
                                    }
                                    else if ((checkStr.Contains("Total Obtained Marks") && checkStr.Contains("%")))
                                    {
                                        checkMarksPercentage = check;
                                    }
                                    else if (checkStr.Contains("Total Obtained Marks"))
                                    {
                                        checkObtained = check;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // For non-equation sections, use the original matching logic
                        foreach (var check in checkList)
                        {
                            var type = check["Type"];
                            var checkName = check["Check"];
                            if (type != null && checkName != null)
                            {
                                string typeStr = type.ToString();
                                string checkStr = checkName.ToString();

                                // Max Marks: Type is "number/text" and Check contains "Max"
                                if ((typeStr == "number" || typeStr == "text") && checkStr.Contains("Max") && checkMax == null)
                                {
                                    checkMax = check;
                                }
                                else
                                {
                                    // Obtained Marks: Type is "number", Check contains "Obtained"
                                    if (typeStr == "number" && checkStr.Contains("Obtained") && checkObtained == null)
                                    {
                                        checkObtained = check;
                                    }
                                    else
                                    {
                                        // Remarks: Type is "text", Check contains "Remarks"
                                        if (typeStr == "text" && checkStr.Contains("Remarks") && checkRemarks == null)
                                        {
                                            checkRemarks = check;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Only write a row if there is a main/section name (not a main section)

                    var sectionNameToken2 = section["SectionName"];
                    string sectionNameStr2 = sectionNameToken2 != null ? sectionNameToken2.ToString() : string.Empty;
                    // Unnamed sections that reach this point (those without a repeated layout)
                    // write no row and use no serial number.
                    if (!string.IsNullOrEmpty(sectionNameStr2))
                    {
                        int cColA = 1;
                        // This serial counts question rows across the whole table. It is not reset
                        // by main-section banners and does not count them.
                        worksheet.Cells[currentRow, cColA++].Value = serialNo++;
                        worksheet.Cells[currentRow, cColA - 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        // The leading clause number is stripped because the S. No. column already
                        // numbers the row.
                        string cleanedSectionNameStr = CleanSectionName(sectionNameStr2);
                        worksheet.Cells[currentRow, cColA++].Value = cleanedSectionNameStr;
                        worksheet.Cells[currentRow, cColA - 1].Style.WrapText = true;
                        worksheet.Cells[currentRow, cColA - 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Top;
                        // Max Marks
                        var maxVal = checkMax != null ? checkMax["Value"] : null;
                        string maxValStr = maxVal != null ? maxVal.ToString() : string.Empty;
                        worksheet.Cells[currentRow, cColA++].Value = maxValStr;
                        worksheet.Cells[currentRow, cColA - 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        // Obtained Marks
                        var obtVal = checkObtained != null ? checkObtained["Value"] : null;
                        string obtValStr = obtVal != null ? obtVal.ToString() : string.Empty;
                        worksheet.Cells[currentRow, cColA++].Value = obtValStr;
                        worksheet.Cells[currentRow, cColA - 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        // Marks % for equation sections
                        if (isEquationSection && checkMarksPercentage != null)
                        {
                            var percentageVal = checkMarksPercentage["Value"];
                            if (percentageVal != null)
                            {
                                double percentage;
                                // Parsed with the current culture, so a value such as "66.6666" is
                                // stored as the number 66.67. Text that does not parse is written
                                // as it is.
                                if (double.TryParse(percentageVal.ToString(), out percentage))
                                {
                                    worksheet.Cells[currentRow, cColA++].Value = Math.Round(percentage, 2);
                                }
                                else
                                {
                                    worksheet.Cells[currentRow, cColA++].Value = percentageVal.ToString();
                                }
                            }
                            else
                            {
                                worksheet.Cells[currentRow, cColA++].Value = string.Empty;
                            }
                        }
                        else
                        {
                            worksheet.Cells[currentRow, cColA++].Value = string.Empty; // No percentage for non-equation sections
                        }
                        worksheet.Cells[currentRow, cColA - 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        // Remarks
                        var remarksVal = checkRemarks != null ? checkRemarks["Value"] : null;
                        string remarksValStr = remarksVal != null ? remarksVal.ToString() : string.Empty;
                        worksheet.Cells[currentRow, cColA++].Value = remarksValStr;
                        worksheet.Cells[currentRow, cColA - 1].Style.WrapText = true;
                        worksheet.Cells[currentRow, cColA - 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Top;
                        // Attachments
                        var sectionFiles = section["SectionFiles"];
                        if (sectionFiles != null)
                        {
                            var fileList = sectionFiles.Children().ToList();
                            if (fileList.Count > 0)
                            {
                                foreach (var file in fileList)
                                {
                                    var val = file["Value"];
                                    if (val != null)
                                    {
                                        string path = val.ToString();
                                        // Entries with a missing or empty Value are passed over,
                                        // so the link comes from the first non-empty path.
                                        if (!string.IsNullOrEmpty(path))
                                        {
                                            path = path.TrimStart('\\', '/').Replace('\\', '/');
                                            string url = baseUrl.TrimEnd('/') + "/" + path;
                                            string fileName = path.Contains("/") ? path.Substring(path.LastIndexOf('/') + 1) : path;
                                            // Written as a HYPERLINK formula rather than a plain
                                            // value, so the cell shows the file name and opens the
                                            // full URL. Quotes in either part are doubled to keep
                                            // the formula's string literals intact.
                                            worksheet.Cells[currentRow, cColA].Formula = string.Format("HYPERLINK(\"{0}\",\"{1}\")", EscapeFormulaString(url), EscapeFormulaString(fileName));
                                            worksheet.Cells[currentRow, cColA].Style.Font.UnderLine = true;
                                            worksheet.Cells[currentRow, cColA].Style.Font.Color.SetColor(System.Drawing.Color.Blue);
                                            break; // Only take the first attachment
                                        }
                                    }
                                }
                            }
                        }
                        // cColA is 7 here. The Attachments cell is styled even when no link was
                        // written, so wrapped rows stay top-aligned.
                        worksheet.Cells[currentRow, cColA].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Top;
                        worksheet.Cells[currentRow, cColA].Style.WrapText = true;
                        // Turning off custom height lets Excel size the row to its wrapped
                        // question and remarks text.
                        worksheet.Row(currentRow).CustomHeight = false;
                        currentRow++;
                    }
                }
            }
            // Set fixed column widths
            worksheet.Column(1).Width = 8;   // S. No.
            worksheet.Column(2).Width = 60;  // Audit Question
            worksheet.Column(3).Width = 12;  // Max. Marks
            worksheet.Column(4).Width = 15;  // Obtained Marks
            worksheet.Column(5).Width = 12;  // Marks %
            worksheet.Column(6).Width = 40;  // remarks
            worksheet.Column(7).Width = 50;  // Attachments
            // Borders
            int dataStartRow = tableHeaderRow;
            int dataEndRow = currentRow - 1;
            int dataEndCol = 7; // S.No, Question, Marks, Obtained, %, Remarks, Attachments
            // The range runs from the table header to the last written row. It therefore also
            // covers the blank spacer rows and the rows written by the helper renderers.
            var tableDataRange = worksheet.Cells[dataStartRow, 1, dataEndRow, dataEndCol];
            tableDataRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableDataRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableDataRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableDataRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            return package.GetAsByteArray();
        }
    }
    /// <summary>
    /// A helper method to extract and return the option value from a question
    /// </summary>
    /// <param name="check"></param>
    /// <returns></returns>
    private static string GetOptionText(JToken check)
    {
        // Value must parse as a positive integer option id. For example, Value "12" with an option
        // whose OptionId is 12 and OptionText "Yes" returns "Yes". Zero, negative, non-numeric or
        // unmatched ids return an empty string.
        if (check == null) return string.Empty;
        var valueToken = check["Value"];
        if (valueToken == null) return string.Empty;
        int selectedOptionId;
        if (int.TryParse(valueToken.ToString(), out selectedOptionId) && selectedOptionId > 0)
        {
            var optionsToken = check["CheckOptions"];
            if (optionsToken != null)
            {
                foreach (var option in optionsToken.Children())
                {
                    var optionId = option["OptionId"];
                    if (optionId != null && optionId.Value<int>() == selectedOptionId)
                    {
                        var optionTextToken = option["OptionText"];
                        return optionTextToken != null ? optionTextToken.ToString() : string.Empty;
                    }
                }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Helper function to convert the type:Date from check.Value to excel format
    /// </summary>
    /// <param name="check"></param>
    /// <returns></returns>
    private static string GetDateValue(JToken check)
    {
        if (check == null) return string.Empty;
        var valueToken = check["Value"];
        if (valueToken == null) return string.Empty;
        DateTime dateValue;
        // Parsed with the current culture. The month abbreviation in the output also follows that
        // culture. Unparseable text returns an empty string rather than the raw value.
        if (DateTime.TryParse(valueToken.ToString(), out dateValue))
        {
            return dateValue.ToString("dd-MMM-yyyy");
        }
        return string.Empty;
    }

    /// <summary>
    /// Doubles each quote, so a"b becomes a""b. Excel reads this as one literal quote inside a
    /// quoted formula string. Null becomes an empty string.
    /// </summary>
    private static string EscapeFormulaString(string value)
    {
        return (value ?? string.Empty).Replace("\"", "\"\"");
    }

    /// <summary>
    /// Example: "1.2 Fire exits" becomes "Fire exits", and "7 Housekeeping" becomes "Housekeeping".
    /// Names without leading digits are only trimmed, and null or whitespace-only names are
    /// returned unchanged.
    /// </summary>
    private static string CleanSectionName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return name;
        // removes a leading section number such as "1" or "1.2" and surrounding whitespace
        return System.Text.RegularExpressions.Regex.Replace(name, @"^\s*\d+(\.\d+)?\s*", string.Empty).Trim();
    }

    /// <summary>
    /// Handles only a section named "Performance rating" (trimmed, any case) that has at least one
    /// check; in every other case it returns false with row untouched. On success it writes a blank
    /// row, a grey title, one coloured row per check and a trailing blank row.
    /// </summary>
    private static bool TryRenderPerformanceRatingSection(OfficeOpenXml.ExcelWorksheet ws, ref int row, string sectionName, List<JToken> checks)
    {
        if (!string.Equals(sectionName?.Trim(), "Performance rating", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (checks == null || checks.Count == 0)
        {
            return false;
        }

        row++;
        ws.Cells[row, 1].Value = sectionName;
        ws.Cells[row, 1, row, 7].Merge = true;
        ws.Cells[row, 1].Style.Font.Bold = true;
        ws.Cells[row, 1].Style.Font.Color.SetColor(Color.DarkBlue);
        ws.Cells[row, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
        ws.Cells[row, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
        ws.Cells[row, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
        ws.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(Color.LightGray);
        row++;

        for (int index = 0; index < checks.Count; index++)
        {
            var check = checks[index];
            string scoreLabel = check["Check"] != null ? check["Check"].ToString() : string.Empty;
            string ratingValue = check["Value"] != null ? check["Value"].ToString() : string.Empty;

            // The value is split into a short sign and a description. "A - Excellent" gives "A"
            // and "Excellent". A value with no hyphen stays whole in the sign column, with an
            // empty description.
            string sign = ratingValue;
            string description = string.Empty;
            int separatorIndex = ratingValue.IndexOf(" - ", StringComparison.Ordinal);
            int separatorLength = 3;

            // Falls back to a bare hyphen when " - " is absent, so "B-Good" splits into "B" and
            // "Good".
            if (separatorIndex < 0)
            {
                separatorIndex = ratingValue.IndexOf("-", StringComparison.Ordinal);
                separatorLength = 1;
            }

            if (separatorIndex >= 0)
            {
                sign = ratingValue.Substring(0, separatorIndex).Trim();
                description = ratingValue.Substring(separatorIndex + separatorLength).Trim();
            }

            ws.Cells[row, 1].Value = scoreLabel;
            ws.Cells[row, 2].Value = sign;
            ws.Cells[row, 3, row, 7].Merge = true;
            ws.Cells[row, 3].Value = description;
            ws.Cells[row, 1].Style.Font.Bold = true;
            ws.Cells[row, 2].Style.Font.Bold = true;
            ws.Cells[row, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
            ws.Cells[row, 2].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            ws.Cells[row, 3].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
            ws.Cells[row, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
            ws.Cells[row, 2].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
            ws.Cells[row, 3].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
            ws.Cells[row, 3].Style.WrapText = true;

            // Colours depend only on the row's position in the list, not on its value. The first
            // check is red and the last is green.
            Color rowColor = GetPerformanceColorByPosition(index, checks.Count);
            ws.Cells[row, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            ws.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(rowColor);
            ws.Cells[row, 2].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            ws.Cells[row, 2].Style.Fill.BackgroundColor.SetColor(rowColor);
            if (IsDarkColor(rowColor))
            {
                ws.Cells[row, 1].Style.Font.Color.SetColor(Color.White);
                ws.Cells[row, 2].Style.Font.Color.SetColor(Color.White);
            }

            // Each row is bordered on its own because these rows sit inside the table's overall
            // border range as well.
            var tableRange = ws.Cells[row, 1, row, 7];
            tableRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            tableRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

            row++;
        }

        row++;
        return true;
    }

    /// <summary>
    /// Blends from red at index 0 to green at the last index. A list of zero or one item gives
    /// plain red.
    /// </summary>
    private static Color GetPerformanceColorByPosition(int index, int totalCount)
    {
        if (totalCount <= 1)
        {
            return Color.FromArgb(255, 0, 0);
        }

        // Interpolate from red (255,0,0) to green (0,176,80)
        double ratio = (double)index / (double)(totalCount - 1);
        // Example with three checks: index 1 gives ratio 0.5, and rounding gives (128, 88, 40).
        // Index 0 gives (255, 0, 0) and index 2 gives (0, 176, 80).
        int red = (int)Math.Round(255 + (0 - 255) * ratio);
        int green = (int)Math.Round(0 + (176 - 0) * ratio);
        int blue = (int)Math.Round(0 + (80 - 0) * ratio);
        return Color.FromArgb(red, green, blue);
    }

    private static bool IsDarkColor(Color color)
    {
        // Weights the channels 299/587/114 per thousand. Red gives 76, (128, 88, 40) gives 94 and
        // (0, 176, 80) gives 112. All are under 140, so all three rows get white text.
        int luminance = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
        return luminance < 140;
    }

    /// <summary>
    /// Render the cross audit totals summary rows inside the excel worksheet with appropriate formatting
    /// </summary>
    /// <param name="ws"></param>
    /// <param name="row"></param>
    /// <param name="totalMarks"></param>
    /// <param name="obtainedMarks"></param>
    private static void RenderCrossAuditTotalsRow(OfficeOpenXml.ExcelWorksheet ws, int row, double totalMarks, double obtainedMarks)
    {
        // Layout: "Total Marks" in column 2 with its value in 3, column 4 left blank, "Obtained
        // Marks" merged over 5–6 with its value in 7. Both obtained cells use the same green as
        // the last performance-rating colour.
        ws.Cells[row, 2].Value = "Total Marks";
        ws.Cells[row, 2].Style.Font.Bold = true;
        ws.Cells[row, 2].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

        ws.Cells[row, 3].Value = FormatSummaryNumber(totalMarks);
        ws.Cells[row, 3].Style.Font.Bold = true;
        ws.Cells[row, 3].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

        ws.Cells[row, 5, row, 6].Merge = true;
        ws.Cells[row, 5].Value = "Obtained Marks";
        ws.Cells[row, 5].Style.Font.Bold = true;
        ws.Cells[row, 5].Style.Font.Color.SetColor(Color.FromArgb(0, 176, 80));
        ws.Cells[row, 5].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

        ws.Cells[row, 7].Value = FormatSummaryNumber(obtainedMarks);
        ws.Cells[row, 7].Style.Font.Bold = true;
        ws.Cells[row, 7].Style.Font.Color.SetColor(Color.FromArgb(0, 176, 80));
        ws.Cells[row, 7].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

        var summaryRange = ws.Cells[row, 2, row, 7];
        summaryRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        summaryRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        summaryRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        summaryRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
    }

    /// <summary>
    /// Helper method to format excel numeric values in 2 decimal point precision
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    private static object FormatSummaryNumber(double value)
    {
        // Whole results come back as an int, so 40 or 40.004 shows as 40. Other values keep two
        // decimals, so 12.5 stays 12.5.
        var rounded = Math.Round(value, 2);
        if (Math.Abs(rounded - Math.Round(rounded)) < 0.000001)
        {
            return Convert.ToInt32(Math.Round(rounded));
        }

        return rounded;
    }

    /// <summary>
    /// Sums Max and Obtained marks over the sub-sections that follow a cross-audit summary banner.
    /// It returns false when none of them yields a number, and then no totals row is drawn.
    /// </summary>
    private static bool TryGetCrossAuditSummaryTotals(List<JToken> sectionList, int startIndex, out double totalMarks, out double obtainedMarks)
    {
        totalMarks = 0d;
        obtainedMarks = 0d;

        // A summary banner at the end of the list passes a start index equal to the count and gets
        // false.
        if (sectionList == null || sectionList.Count == 0 || startIndex >= sectionList.Count)
        {
            return false;
        }

        bool foundAnyTotals = false;

        for (int index = startIndex; index < sectionList.Count; index++)
        {
            var section = sectionList[index];
            var isMainSectionToken = section["IsMainSection"];
            // The next main section ends this summary's range.
            if (isMainSectionToken != null && isMainSectionToken.Value<bool>())
            {
                break;
            }

            var sectionNameToken = section["SectionName"];
            string sectionName = sectionNameToken != null ? sectionNameToken.ToString() : string.Empty;
            // Named sections are skipped. Only unnamed sections, the same ones drawn as
            // repeated-layout tables, add to the totals.
            if (!string.IsNullOrWhiteSpace(sectionName))
            {
                continue;
            }

            var checksToken = section["Checks"];
            double sectionTotalMarks;
            double sectionObtainedMarks;
            // Each unnamed section's sums are added only when it produced at least one number.
            // Sections without layout metadata contribute nothing.
            if (TryGetRepeatedLayoutTotals(checksToken != null ? checksToken.Children().ToList() : new List<JToken>(), out sectionTotalMarks, out sectionObtainedMarks))
            {
                totalMarks += sectionTotalMarks;
                obtainedMarks += sectionObtainedMarks;
                foundAnyTotals = true;
            }
        }

        return foundAnyTotals;
    }

    /// <summary>
    /// Uses the first layout row's labels to find which ColumnOrder holds Max marks and which holds
    /// Obtained marks. It then sums those columns over every row, the first row included.
    /// </summary>
    private static bool TryGetRepeatedLayoutTotals(List<JToken> checks, out double totalMarks, out double obtainedMarks)
    {
        totalMarks = 0d;
        obtainedMarks = 0d;

        if (checks == null || checks.Count == 0)
        {
            return false;
        }

        var positionedChecks = new List<Tuple<int, int, JToken>>();

        foreach (var check in checks)
        {
            int rowNumber;
            int columnOrder;
            if (TryGetLayoutPosition(check, out rowNumber, out columnOrder))
            {
                positionedChecks.Add(Tuple.Create(rowNumber, columnOrder, check));
            }
        }

        if (positionedChecks.Count == 0)
        {
            return false;
        }

        var rowNumbers = positionedChecks.Select(c => c.Item1).Distinct().OrderBy(r => r).ToList();
        if (rowNumbers.Count == 0)
        {
            return false;
        }

        // Only the lowest RowNumber is used to identify the columns; later rows are only read for
        // values.
        var firstRow = positionedChecks
            .Where(c => c.Item1 == rowNumbers[0])
            .OrderBy(c => c.Item2)
            .Select(c => Tuple.Create(c.Item2, c.Item3))
            .ToList();

        if (firstRow.Count == 0)
        {
            return false;
        }

        int? maxCheckOrder = null;
        int? obtainedCheckOrder = null;

        foreach (var item in firstRow)
        {
            var checkToken = item.Item2["Check"];
            string checkLabel = checkToken != null ? checkToken.ToString() : string.Empty;
            if (string.IsNullOrWhiteSpace(checkLabel))
            {
                continue;
            }

            // Case is ignored. A label containing "max" is taken as Max first and is never also
            // tried as Obtained. Labels containing "%" are excluded from Obtained, so "Obtained %"
            // is skipped.
            string normalized = checkLabel.Trim().ToLowerInvariant();
            if (!maxCheckOrder.HasValue && normalized.Contains("max"))
            {
                maxCheckOrder = item.Item1;
                continue;
            }

            if (!obtainedCheckOrder.HasValue && normalized.Contains("obtained") && !normalized.Contains("%"))
            {
                obtainedCheckOrder = item.Item1;
            }
        }

        // Both columns must be identified, or the section contributes no totals.
        if (!maxCheckOrder.HasValue || !obtainedCheckOrder.HasValue)
        {
            return false;
        }

        bool foundValues = false;

        // Example: two rows with Max values 10 and 5 and Obtained values 8 and "n/a" give totals
        // 15 and 8. Values that are blank or not numeric are skipped rather than counted as zero.
        foreach (var rowNumber in rowNumbers)
        {
            // ToDictionary throws if two checks in one row share a ColumnOrder.
            var rowChecks = positionedChecks
                .Where(c => c.Item1 == rowNumber)
                .ToDictionary(c => c.Item2, c => c.Item3);

            JToken maxToken;
            if (rowChecks.TryGetValue(maxCheckOrder.Value, out maxToken))
            {
                double maxValue;
                if (TryGetNumericValue(maxToken, out maxValue))
                {
                    totalMarks += maxValue;
                    foundValues = true;
                }
            }

            JToken obtainedToken;
            if (rowChecks.TryGetValue(obtainedCheckOrder.Value, out obtainedToken))
            {
                double obtainedValue;
                if (TryGetNumericValue(obtainedToken, out obtainedValue))
                {
                    obtainedMarks += obtainedValue;
                    foundValues = true;
                }
            }
        }

        return foundValues;
    }

    /// <summary>
    /// Reads a check's Value as a double and returns false for a null check, a missing Value or
    /// blank text.
    /// </summary>
    private static bool TryGetNumericValue(JToken check, out double numericValue)
    {
        numericValue = 0d;
        if (check == null)
        {
            return false;
        }

        var valueToken = check["Value"];
        if (valueToken == null)
        {
            return false;
        }

        string rawValue = valueToken.ToString();
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        // Invariant culture is tried first so "12.5" parses the same on every server. The current
        // culture is a second chance for values such as "12,5" on a comma-decimal locale.
        // The invariant pass takes no thousands separators, so "12,5" reaches the second pass;
        // NumberStyles.Any there also accepts currency symbols and thousands separators.
        if (double.TryParse(rawValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numericValue))
        {
            return true;
        }

        if (double.TryParse(rawValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out numericValue))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Draws an unnamed section as a small table when its checks carry layout positions. It needs
    /// at least one ColumnOrder that appears in two or more rows. Otherwise it returns false with
    /// row untouched, and such a section then produces no table row.
    /// </summary>
    private static bool TryRenderRepeatedColumnLayoutSection(OfficeOpenXml.ExcelWorksheet ws, ref int row, string sectionName, List<JToken> checks)
    {
        if (!string.IsNullOrWhiteSpace(sectionName))
        {
            return false;
        }

        if (checks == null || checks.Count == 0)
        {
            return false;
        }

        var positionedChecks = new List<Tuple<int, int, JToken>>();
        foreach (var check in checks)
        {
            int rowNumber;
            int columnOrder;
            if (TryGetLayoutPosition(check, out rowNumber, out columnOrder))
            {
                positionedChecks.Add(Tuple.Create(rowNumber, columnOrder, check));
            }
        }

        if (positionedChecks.Count == 0)
        {
            return false;
        }

        // Ensure the section has repeated layout metadata (some column spans at least two rows).
        var rowsCount = positionedChecks.GroupBy(c => c.Item2)
            .Any(g => g.Select(x => x.Item1).Distinct().Count() > 1);
        // Example: checks at (row 1, col 1) and (row 2, col 1) qualify. Checks all on row 1 do
        // not, and the section is treated as having no repeated layout.
        if (!rowsCount)
        {
            return false;
        }

        var rowNumbers = positionedChecks.Select(c => c.Item1).Distinct().OrderBy(r => r).ToList();
        if (rowNumbers.Count == 0)
        {
            return false;
        }

        // Determine the set of check columns from the first data row (ordered by ColumnOrder)
        var firstRow = positionedChecks.Where(c => c.Item1 == rowNumbers[0]).OrderBy(c => c.Item2).Select(c => Tuple.Create(c.Item2, c.Item3)).ToList();
        if (firstRow.Count == 0)
        {
            return false;
        }

        // Columns come only from the first row. ColumnOrders that appear only in later rows are
        // not shown, and they are placed in sheet columns 1 to n by position rather than by their
        // ColumnOrder value.
        var orderedColumns = firstRow.Select(f => f.Item1).ToList();

        if (!string.IsNullOrWhiteSpace(sectionName))
        {
            ws.Cells[row, 1].Value = sectionName;
            ws.Cells[row, 1, row, 7].Merge = true;
            ws.Cells[row, 1].Style.Font.Bold = true;
            ws.Cells[row, 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            ws.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(Color.LightGreen);
            ws.Cells[row, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
            ws.Cells[row, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
            row++;
        }

        int tableHeaderRow = row;

        // Write header row using first row check names (if present)
        for (int c = 0; c < orderedColumns.Count; c++)
        {
            // Header text is taken from the first row's Check names. The first row's Values are
            // still written below as the first data row.
            var headerCheck = firstRow[c].Item2;
            var headerNameToken = headerCheck["Check"];
            string headerName = headerNameToken != null ? headerNameToken.ToString() : string.Empty;
            ws.Cells[row, c + 1].Value = headerName;
            ws.Cells[row, c + 1].Style.Font.Bold = true;
            ws.Cells[row, c + 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            ws.Cells[row, c + 1].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(0, 176, 80));
            ws.Cells[row, c + 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            ws.Cells[row, c + 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
        }
        row++;

        // Write data rows
        foreach (var rowNumber in rowNumbers)
        {
            // Cells missing from a row are written empty. Duplicate ColumnOrders within one row
            // make ToDictionary throw.
            var rowChecks = positionedChecks.Where(c => c.Item1 == rowNumber).ToDictionary(c => c.Item2, c => c.Item3);
            for (int c = 0; c < orderedColumns.Count; c++)
            {
                int columnOrder = orderedColumns[c];
                JToken matched;
                string cellValue = string.Empty;
                if (rowChecks.TryGetValue(columnOrder, out matched))
                {
                    var valueToken = matched["Value"];
                    cellValue = valueToken != null ? valueToken.ToString() : string.Empty;
                }

                ws.Cells[row, c + 1].Value = cellValue;
                ws.Cells[row, c + 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                // Left-align the second column (index 1), center the others
                if (c == 1)
                {
                    ws.Cells[row, c + 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
                }
                else
                {
                    ws.Cells[row, c + 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                }
            }
            row++;
        }

        // Add borders
        int lastCol = orderedColumns.Count;
        // The border runs from this table's header through its last data row and covers only its
        // own columns, which may be fewer or more than seven.
        var tableRange = ws.Cells[tableHeaderRow, 1, row - 1, lastCol];
        tableRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        tableRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        tableRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        tableRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

        // Leaves a blank row before the next section.
        row++; // spacer
        return true;
    }

    /// <summary>
    /// Reads LayoutMetadata.RowNumber and ColumnOrder. Both must exist and parse as integers
    /// through their string form, so 3 and "3" both work; otherwise it returns false with both
    /// outputs set to -1.
    /// </summary>
    private static bool TryGetLayoutPosition(JToken check, out int rowNumber, out int columnOrder)
    {
        rowNumber = -1;
        columnOrder = -1;
        if (check == null) return false;

        var layout = check["LayoutMetadata"];
        if (layout == null) return false;

        var rowToken = layout["RowNumber"];
        var colToken = layout["ColumnOrder"];
        if (rowToken == null || colToken == null) return false;

        int parsedRow;
        int parsedCol;
        if (!int.TryParse(rowToken.ToString(), out parsedRow) || !int.TryParse(colToken.ToString(), out parsedCol))
        {
            return false;
        }

        rowNumber = parsedRow;
        columnOrder = parsedCol;
        return true;
    }
}

/*
 * Moves tabular data between CSV files, DataTables and NPOI workbooks. On import, ReadCSV skips a
 * number of leading lines set by the ImportFileType value and parses the rest with a small
 * quote-aware splitter. GetInstructionLines returns those same skipped lines so they can be
 * written back with WriteDataToCSVWithInstruction. On export, plain DataTables become .xls or
 * .xlsx sheets through two AddSheetToWorkbook overloads, chosen by the workbook's static type. Two
 * report builders lay out fixed-format daily and monthly KPI sheets with merged header blocks,
 * custom styles and an optional logo. All members are static and keep no state between calls.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Has only static methods and no fields, so separate calls share nothing but the files they
    /// read or write.
    /// </summary>
    public class ExcelHelper
    {
        /// <summary>
        /// Builds an all-string DataTable. The first line left after skipping gives the column
        /// names, and each later non-blank line becomes a row. The header line is also walked by
        /// the row loop, so it is added as a data row and then deleted at the end.
        /// </summary>
        public static DataTable ReadCSV(string csvPath, ImportFileType importFileType)
        {
            var linesToRemove = (int)importFileType;
            var dt = new DataTable();
            // Trim runs before the skip count is applied, so blank lines at the very start of the
            // file are not counted among the lines to remove.
            var csvData = File.ReadAllText(csvPath).Trim();
            csvData = csvData.Replace("\r\n", "\n");
            csvData = csvData.Replace("\r", "\n");
            // This is a single pass, so three newlines in a row become two. The empty line that
            // remains is dropped later by the IsNullOrEmpty check, but it still counts toward
            // linesToRemove.
            csvData = csvData.Replace("\n\n", "\n");
            var allLines = csvData.Split('\n');
            // Keeps only lines whose position is at or past linesToRemove. If the file has fewer
            // lines than that, nothing is left.
            allLines = allLines
                .Where((line, index) => index >= linesToRemove)
                .ToArray();

            // Second, parse the remaining data as the final DataTable
            csvData = string.Join("\n", allLines);

            // Duplicate header names make Columns.Add throw a DuplicateNameException. An empty
            // name gets the DataTable's default name, such as Column1.
            var columns = SplitCsvLine(csvData.Split('\n')[0]);
            foreach (var column in columns)
            {
                dt.Columns.Add(column.Trim(), typeof(string));
            }

            // This split starts again at the header line, so the header text is also loaded as the
            // first data row.
            var rows = csvData.Split('\n');
            foreach (var row in rows)
            {
                // Blank lines are skipped, but a line holding only spaces is not, and it becomes a
                // row with one whitespace cell trimmed to empty.
                if (!string.IsNullOrEmpty(row))
                {
                    // Adds a row whose cells all start as DBNull. The loop below then fills them
                    // by position in the last row.
                    dt.Rows.Add();
                    int i = 0;
                    // Cells are split on commas outside double quotes, and the quotes are removed.
                    // A row with more cells than columns makes the column indexer throw. A row with
                    // fewer cells leaves the rest as DBNull.
                    var cells = SplitCsvLine(row);
                    foreach (string cell in cells)
                    {
                        dt.Rows[dt.Rows.Count - 1][i] = cell.Trim();
                        i++;
                    }
                }
            }
            // Row 0 holds the header cells copied in by the row loop. When no non-blank line
            // follows the skipped ones, there is no row 0 and this indexer throws.
            dt.Rows[0].Delete();
            return dt;
        }

        /// <summary>
        /// Splits one line on commas that are outside double quotes and removes the quote
        /// characters. For example, a,"b,""c""",d gives a, then b,"c", then d. Cells are not
        /// trimmed here.
        /// </summary>
        private static string[] SplitCsvLine(string line)
        {
            var cells = new List<string>();
            var current = new System.Text.StringBuilder();
            var inQuotes = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // Inside quotes, two quotes in a row stand for one literal quote. The
                        // index skips the second one.
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current.Append('"');
                            i++;
                        }
                        else
                        {
                            // A lone quote ends the quoted part. Any characters after it are
                            // appended to the same cell until the next unquoted comma.
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
                else if (c == '"')
                {
                    // A quote opens quoting anywhere in a cell, not only at its start. For
                    // example, ab"c,d" yields the single cell abc,d.
                    inQuotes = true;
                }
                else if (c == ',')
                {
                    cells.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            // The last cell has no trailing comma, so it is added after the loop. An empty line
            // gives one empty cell, and a trailing comma gives a final empty cell.
            cells.Add(current.ToString());
            return cells.ToArray();
        }

        /// <summary>
        /// Writes one table to a new .xls workbook. Column names go in row 0 and data row i goes in
        /// sheet row i+1.
        /// </summary>
        public static void WriteDataToFile(DataTable dt, string filePath, string sheetName)
        {
            IWorkbook workbook = new HSSFWorkbook();
            ISheet excelSheet = workbook.CreateSheet(sheetName);

            //CREATE HEADER ROW
            IRow headerRow = excelSheet.CreateRow(0);
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                headerRow.CreateCell(i).SetCellValue(dt.Columns[i].ColumnName);
            }

            IRow row = null;
            int rowIndex = 0;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                rowIndex = i + 1;
                row = excelSheet.CreateRow(rowIndex);

                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    // DBNull values print as empty text, because DBNull.ToString returns an empty
                    // string. Every value is written as a text cell, including numbers.
                    row.CreateCell(j).SetCellValue((dt.Rows[i][j]??"").ToString());
                }
            }

            //Save the Excel spreadsheet to a MemoryStream and write it to the file
            MemoryStream exportData = new MemoryStream();
            workbook.Write(exportData);
            // CreateNew throws an IOException if the file already exists. This method does not
            // create the target directory.
            FileStream file = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write);
            exportData.WriteTo(file);
            file.Close();
            exportData.Close();
        }
        /// <summary>
        /// Writes the main sheet first, then one sheet per dictionary entry in the dictionary's
        /// enumeration order, and overwrites any existing file.
        /// </summary>
        public static void WriteMultipleSheetsDataToExcel(KeyValuePair<string, DataTable> mainSheet, Dictionary<string, DataTable> subSheets, string filePath)
        {
            HSSFWorkbook workbook = new HSSFWorkbook();
            // The workbook variable is typed HSSFWorkbook, so the HSSF overload of
            // AddSheetToWorkbook is chosen at compile time. That overload adds the risk-rating
            // wrapping and does no bold header or autosizing.
            AddSheetToWorkbook(workbook, mainSheet.Value, mainSheet.Key);
            foreach (var kvp in subSheets)
            {
                AddSheetToWorkbook(workbook, kvp.Value, kvp.Key);
            }

            // Ensure the directory exists before saving
            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fs);
            }
        }
        /// <summary>
        /// Builds an .xlsx file. Because the workbook is typed XSSFWorkbook, each sheet goes
        /// through the IWorkbook overload, which gives bold headers and auto-sized columns.
        /// </summary>
        public static void WriteMultipleSheetsDataToXlsx(Dictionary<string, DataTable> sheets, string filePath)
        {
            XSSFWorkbook workbook = new XSSFWorkbook();
            foreach (var kvp in sheets)
            {
                AddSheetToWorkbook(workbook, kvp.Value, kvp.Key);
            }

            // Ensure the directory exists before saving
            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fs);
            }
        }

        /// <summary>
        /// Builds the daily KPI sheet. Rows 0–3 hold a header block with the organisation name or
        /// logo, a title, and label/value pairs. Row 4 holds the per-site day values, row 5 the
        /// site names, and each later row a section heading or one KPI with its per-site values.
        /// </summary>
        public static void WriteDailySiteKpiReportToExcel(
            DataTable dt,
            string filePath,
            string organisationName,
            DateTime reportMonthDate,
            string logoSource)
        {
            // A null table still produces the header block. It has ten columns because
            // totalColumns has a minimum of 10.
            if (dt == null)
            {
                dt = new DataTable();
            }

            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var workbook = new HSSFWorkbook();
            var sheet = workbook.CreateSheet("Daily Site KPI");
            // Every column other than Section and KPI is treated as a site, in table order. A
            // column named Total is included, so it gets data cells and only its header is
            // blanked.
            var siteColumns = dt.Columns
                .Cast<DataColumn>()
                .Where(c => !string.Equals(c.ColumnName, "Section", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(c.ColumnName, "KPI", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // One column holds the KPI name and the rest hold sites. For example, 12 site columns
            // give 13 columns; fewer than 9 still give the 10 that the header block's merges need.
            var totalColumns = Math.Max(10, siteColumns.Count + 1);

            // The styles derive from this base by CloneStyleFrom, so each one keeps the thin
            // borders and then changes alignment, fill or font.
            var headerStyle = workbook.CreateCellStyle();
            headerStyle.BorderTop = BorderStyle.Thin;
            headerStyle.BorderBottom = BorderStyle.Thin;
            headerStyle.BorderLeft = BorderStyle.Thin;
            headerStyle.BorderRight = BorderStyle.Thin;
            headerStyle.VerticalAlignment = VerticalAlignment.Center;

            var metaLabelStyle = workbook.CreateCellStyle();
            metaLabelStyle.CloneStyleFrom(headerStyle);
            metaLabelStyle.Alignment = HorizontalAlignment.Center;

            var metaValueStyle = workbook.CreateCellStyle();
            metaValueStyle.CloneStyleFrom(metaLabelStyle);
            metaValueStyle.FillForegroundColor = IndexedColors.Grey25Percent.Index;
            metaValueStyle.FillPattern = FillPattern.SolidForeground;
            var metaValueFont = workbook.CreateFont();
            metaValueFont.Boldweight = (short)FontBoldWeight.Bold;
            metaValueStyle.SetFont(metaValueFont);

            var titleStyle = workbook.CreateCellStyle();
            titleStyle.CloneStyleFrom(metaLabelStyle);
            titleStyle.FillForegroundColor = IndexedColors.White.Index;
            titleStyle.FillPattern = FillPattern.SolidForeground;
            var titleFont = workbook.CreateFont();
            titleFont.Boldweight = (short)FontBoldWeight.Bold;
            titleFont.FontHeightInPoints = 12;
            titleFont.Color = IndexedColors.Blue.Index;
            titleStyle.SetFont(titleFont);

            var sectionStyle = workbook.CreateCellStyle();
            sectionStyle.CloneStyleFrom(headerStyle);
            sectionStyle.Alignment = HorizontalAlignment.Left;
            sectionStyle.VerticalAlignment = VerticalAlignment.Center;
            sectionStyle.FillForegroundColor = IndexedColors.White.Index;
            sectionStyle.FillPattern = FillPattern.SolidForeground;
            var sectionFont = workbook.CreateFont();
            sectionFont.Boldweight = (short)FontBoldWeight.Bold;
            sectionStyle.SetFont(sectionFont);

            var sectionBodyStyle = workbook.CreateCellStyle();
            sectionBodyStyle.CloneStyleFrom(sectionStyle);
            var normalFont = workbook.CreateFont();
            normalFont.Boldweight = (short)FontBoldWeight.Normal;
            sectionBodyStyle.SetFont(normalFont);

            var dateRowStyle = workbook.CreateCellStyle();
            dateRowStyle.CloneStyleFrom(metaLabelStyle);
            dateRowStyle.FillForegroundColor = IndexedColors.Grey25Percent.Index;
            dateRowStyle.FillPattern = FillPattern.SolidForeground;
            dateRowStyle.SetFont(metaValueFont);

            var bodyStyle = workbook.CreateCellStyle();
            bodyStyle.CloneStyleFrom(headerStyle);
            bodyStyle.Alignment = HorizontalAlignment.Left;

            var kpiNameYellowStyle = workbook.CreateCellStyle();
            kpiNameYellowStyle.CloneStyleFrom(bodyStyle);
            kpiNameYellowStyle.FillForegroundColor = IndexedColors.Yellow.Index;
            kpiNameYellowStyle.FillPattern = FillPattern.SolidForeground;
            var kpiNameFont = workbook.CreateFont();
            kpiNameFont.Boldweight = (short)FontBoldWeight.Bold;
            kpiNameYellowStyle.SetFont(kpiNameFont);

            var kpiNameGreenStyle = workbook.CreateCellStyle();
            kpiNameGreenStyle.CloneStyleFrom(bodyStyle);
            kpiNameGreenStyle.FillForegroundColor = IndexedColors.BrightGreen.Index;
            kpiNameGreenStyle.FillPattern = FillPattern.SolidForeground;
            kpiNameGreenStyle.SetFont(kpiNameFont);

            // Creates every cell of rows 0–5 up to totalColumns. Later GetCell calls on these rows
            // therefore never return null for columns inside that width.
            for (var rowIndex = 0; rowIndex <= 5; rowIndex++)
            {
                var row = sheet.CreateRow(rowIndex);
                row.HeightInPoints = rowIndex <= 3 ? 22f : 18f;
                for (var columnIndex = 0; columnIndex < totalColumns; columnIndex++)
                {
                    var cell = row.CreateCell(columnIndex);
                    cell.CellStyle = rowIndex <= 3 ? headerStyle : metaValueStyle;
                }
            }

            // With 10 columns: the company block is cols 0–1, the title is col 2 only, labels span
            // 3–5 and values span 6–9. With 13 columns: company 0–1, title 2–5, labels 6–8, values
            // 9–12.
            var companyEndCol = Math.Min(1, totalColumns - 1);
            var titleStartCol = Math.Max(totalColumns - 7, 0);
            var titleFirstEndCol = Math.Min(companyEndCol + 1, totalColumns - 1);
            var titleSecondStartCol = Math.Max(titleFirstEndCol, titleStartCol - 1);
            var labelStartCol = Math.Min(titleStartCol + 2, totalColumns - 1);
            var valueEndCol = Math.Min(labelStartCol + 1, totalColumns - 1);

            if (companyEndCol >= 0)
            {
                sheet.AddMergedRegion(new CellRangeAddress(0, 3, 0, companyEndCol));
            }
            // When titleFirstEndCol equals titleSecondStartCol, as with 10 columns, the title is a
            // one-column block four rows tall.
            if (titleFirstEndCol <= titleSecondStartCol)
            {
                sheet.AddMergedRegion(new CellRangeAddress(0, 3, titleFirstEndCol, titleSecondStartCol));
                var titleCell = sheet.GetRow(0).GetCell(titleFirstEndCol);
                titleCell.SetCellValue("DAILY SITE EHS KPI REPORT");
                titleCell.CellStyle = titleStyle;
            }

            // Each of the four header rows gets its own label merge and value merge, so the four
            // label/value pairs line up row by row.
            for (var rowIndex = 0; rowIndex < 4; rowIndex++)
            {
                if (titleStartCol < totalColumns)
                {
                    sheet.AddMergedRegion(new CellRangeAddress(rowIndex, rowIndex, titleStartCol, labelStartCol));
                    if (valueEndCol <= totalColumns - 1)
                    {
                        sheet.AddMergedRegion(new CellRangeAddress(rowIndex, rowIndex, valueEndCol, totalColumns - 1));
                    }
                }
            }

            if (titleStartCol < totalColumns)
            {
                sheet.GetRow(0).GetCell(titleStartCol).SetCellValue("Ref. No.:");
                sheet.GetRow(1).GetCell(titleStartCol).SetCellValue("Issue Date:");
                sheet.GetRow(2).GetCell(titleStartCol).SetCellValue("Rev No.:");
                sheet.GetRow(3).GetCell(titleStartCol).SetCellValue("Month & Year:");

                // These are fixed strings. Only the month row depends on the input, formatted with
                // the current culture, for example March 2025.
                sheet.GetRow(0).GetCell(valueEndCol).SetCellValue("PI/EHS/C/55");
                sheet.GetRow(1).GetCell(valueEndCol).SetCellValue("05/05/25");
                sheet.GetRow(2).GetCell(valueEndCol).SetCellValue("00");
                sheet.GetRow(3).GetCell(valueEndCol).SetCellValue(reportMonthDate.ToString("MMMM yyyy"));

                for (var rowIndex = 0; rowIndex < 4; rowIndex++)
                {
                    sheet.GetRow(rowIndex).GetCell(titleStartCol).CellStyle = sectionStyle;
                    sheet.GetRow(rowIndex).GetCell(valueEndCol).CellStyle = sectionBodyStyle;
                }
            }

            // A null, empty or whitespace name is shown as Organisation. The logo, if one loads,
            // is drawn over the same merged block.
            var orgName = string.IsNullOrWhiteSpace(organisationName) ? "Organisation" : organisationName;
            sheet.GetRow(0).GetCell(0).SetCellValue(orgName);
            sheet.GetRow(0).GetCell(0).CellStyle = titleStyle;

            // GetLogoBytes returns null on any failure, and errors while embedding are swallowed
            // here, so a missing logo only leaves the name showing.
            var logoBytes = GetLogoBytes(logoSource);
            if (logoBytes != null && logoBytes.Length > 0)
            {
                try
                {
                    // The bytes are registered as PNG whatever their actual content is.
                    var pictureIndex = workbook.AddPicture(logoBytes, PictureType.PNG);
                    var drawing = sheet.CreateDrawingPatriarch();
                    var anchor = workbook.GetCreationHelper().CreateClientAnchor();
                    anchor.Col1 = 0;
                    anchor.Row1 = 0;
                    // The anchor starts as the company block, from col 0 row 0 to just past
                    // companyEndCol and down to row 4. Resize(1.0) then recomputes the lower-right
                    // corner from the image's own size.
                    anchor.Col2 = companyEndCol + 1;
                    anchor.Row2 = 4;
                    var picture = drawing.CreatePicture(anchor, pictureIndex);
                    picture.Resize(1.0);
                }
                catch
                {
                    // Logo embedding should not block the report download.
                }
            }

            var dateHeaderRow = sheet.GetRow(4);
            dateHeaderRow.GetCell(0).SetCellValue("Date:");
            dateHeaderRow.GetCell(0).CellStyle = metaValueStyle;

            // Finds the first row whose KPI cell is Day, ignoring case. Once the table has any
            // rows, it must have a KPI column or this indexer throws.
            var dayRow = dt.Rows.Cast<DataRow>().FirstOrDefault(r => string.Equals((r["KPI"] ?? string.Empty).ToString(), "Day", StringComparison.OrdinalIgnoreCase));
            for (var siteIndex = 0; siteIndex < siteColumns.Count; siteIndex++)
            {
                var dayValue = dayRow == null
                    ? string.Empty
                    : (dayRow[siteColumns[siteIndex].ColumnName] ?? string.Empty).ToString();
                // This cell always exists because siteColumns.Count + 1 is never more than
                // totalColumns.
                var cell = dateHeaderRow.GetCell(siteIndex + 1);
                cell.SetCellValue(dayValue);
                cell.CellStyle = metaValueStyle;
            }

            var siteHeaderRow = sheet.GetRow(5);
            siteHeaderRow.GetCell(0).SetCellValue(string.Empty);
            siteHeaderRow.GetCell(0).CellStyle = metaValueStyle;
            for (var siteIndex = 0; siteIndex < siteColumns.Count; siteIndex++)
            {
                // CreateCell replaces the cell created in the setup loop at this index, so the
                // style is set again on the next lines.
                var cell = siteHeaderRow.CreateCell(siteIndex + 1);
                if (string.Equals(siteColumns[siteIndex].ColumnName, "Total", StringComparison.OrdinalIgnoreCase))
                {
                    cell.SetCellValue(string.Empty);
                }
                else
                {
                    cell.SetCellValue(siteColumns[siteIndex].ColumnName);
                }
                cell.CellStyle = metaValueStyle;
            }

            // The body starts below the two fixed header rows. Every row after this is created
            // fresh, one per table row except Day.
            var rowIndexCounter = 6;
            foreach (DataRow dataRow in dt.Rows)
            {
                var kpiName = (dataRow["KPI"] ?? string.Empty).ToString();
                // The Day row was already printed in row 4, so it is left out of the body.
                if (string.Equals(kpiName, "Day", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var section = (dataRow["Section"] ?? string.Empty).ToString();
                // A row with a Section value and a blank KPI becomes a full-width grey heading. A
                // row with both blank falls through and becomes a KPI row with an empty name.
                if (!string.IsNullOrWhiteSpace(section) && string.IsNullOrWhiteSpace(kpiName))
                {
                    var sectionRow = sheet.CreateRow(rowIndexCounter++);
                    sectionRow.HeightInPoints = 20;
                    for (var columnIndex = 0; columnIndex < totalColumns; columnIndex++)
                    {
                        var cell = sectionRow.CreateCell(columnIndex);
                        cell.CellStyle = dateRowStyle;
                    }
                    sectionRow.GetCell(0).SetCellValue(section);
                    if (totalColumns > 1)
                    {
                        sheet.AddMergedRegion(new CellRangeAddress(sectionRow.RowNum, sectionRow.RowNum, 0, totalColumns - 1));
                    }
                    continue;
                }

                // KPI rows only create cells up to the last site column. When totalColumns is
                // padded to 10, the columns past the sites have no cells in these rows.
                var kpiRow = sheet.CreateRow(rowIndexCounter++);
                kpiRow.HeightInPoints = 20;
                var nameCell = kpiRow.CreateCell(0);
                nameCell.SetCellValue(kpiName);
                nameCell.CellStyle = GetDailyKpiNameStyle(kpiName, bodyStyle, kpiNameYellowStyle, kpiNameGreenStyle);
                for (var siteIndex = 0; siteIndex < siteColumns.Count; siteIndex++)
                {
                    var cell = kpiRow.CreateCell(siteIndex + 1);
                    // Values are written as text. The 0 fallback only applies to a null reference,
                    // and DBNull prints as empty.
                    cell.SetCellValue((dataRow[siteColumns[siteIndex].ColumnName] ?? 0).ToString());
                    cell.CellStyle = metaLabelStyle;
                }
            }

            // Widths are in 1/256ths of a character. The last column is made wider than the other
            // site columns.
            sheet.SetColumnWidth(0, 12000);
            for (var columnIndex = 1; columnIndex < totalColumns; columnIndex++)
            {
                if (columnIndex == totalColumns - 1)
                {
                    sheet.SetColumnWidth(columnIndex, 3000);
                }
                else
                {
                    sheet.SetColumnWidth(columnIndex, 1300);
                }
            }

            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fileStream);
            }
        }
        /// <summary>
        /// Builds the monthly KPI sheet. Two description columns are followed by one block per
        /// month with a column per site, then a totals block with a column per site. KPIs are
        /// grouped into lettered sections.
        /// </summary>
        public static void WriteMonthlySiteKpiReportToExcel(
            MonthlySiteKpiBatchResponseDTO batchResponse,
            List<PlantKpiDBO> lookup,
            string filePath,
            string organisationName)
        {
            if (batchResponse == null)
            {
                batchResponse = new MonthlySiteKpiBatchResponseDTO();
            }
            // Duplicate SiteIds keep only their first entry, and the sites are then ordered by
            // name. This order fixes the column order inside every month block and in the totals
            // block.
            var sites = (batchResponse.Sites ?? new List<MonthlySiteKpiSiteDTO>())
                .GroupBy(x => x.SiteId)
                .Select(g => g.First())
                .OrderBy(x => x.SiteName)
                .ToList();

            var months = new List<DateTime>();
            // Each month is normalised to its first day and the range is inclusive. For example,
            // Jan–Mar gives 3 months. If FromMonth is after ToMonth, the list is empty and no
            // month blocks are drawn.
            var firstMonth = new DateTime(batchResponse.FromMonth.Year, batchResponse.FromMonth.Month, 1);
            var lastMonth = new DateTime(batchResponse.ToMonth.Year, batchResponse.ToMonth.Month, 1);
            for (var month = firstMonth; month <= lastMonth; month = month.AddMonths(1))
            {
                months.Add(month);
            }

            // With 3 sites and 3 months, data runs from col 2 to col 10, the totals use cols
            // 11–13, and totalEndColumn is 14, an exclusive bound. With no sites, each block still
            // takes one column.
            var descriptionColumnCount = 2;
            var siteColumnCount = Math.Max(1, sites.Count);
            var dataEndColumn = descriptionColumnCount + (months.Count * siteColumnCount);
            var totalStartColumn = dataEndColumn;
            var totalEndColumn = Math.Max(descriptionColumnCount + 1, dataEndColumn + siteColumnCount);

            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var workbook = new HSSFWorkbook();
            var sheet = workbook.CreateSheet("Monthly Site KPI");

            // Overwrites three palette slots with the given RGB values for this workbook only.
            // Slot 52 is then used as the fill of totalHeaderStyle.
            var palette = workbook.GetCustomPalette();
            palette.SetColorAtIndex(15, 0, 176, 240);
            palette.SetColorAtIndex(22, 230, 230, 230);
            palette.SetColorAtIndex(52, 244, 224, 214);

            var boldFont = workbook.CreateFont();
            boldFont.Boldweight = (short)FontBoldWeight.Bold;

            var headerBorderStyle = workbook.CreateCellStyle();
            headerBorderStyle.BorderTop = BorderStyle.Thin;
            headerBorderStyle.BorderBottom = BorderStyle.Thin;
            headerBorderStyle.BorderLeft = BorderStyle.Thin;
            headerBorderStyle.BorderRight = BorderStyle.Thin;
            headerBorderStyle.VerticalAlignment = VerticalAlignment.Center;

            var bodyBorderStyle = workbook.CreateCellStyle();
            bodyBorderStyle.CloneStyleFrom(headerBorderStyle);
            bodyBorderStyle.Alignment = HorizontalAlignment.Center;

            var labelStyle = workbook.CreateCellStyle();
            labelStyle.CloneStyleFrom(bodyBorderStyle);
            labelStyle.SetFont(boldFont);

            var sectionHeaderStyle = workbook.CreateCellStyle();
            sectionHeaderStyle.CloneStyleFrom(headerBorderStyle);
            sectionHeaderStyle.FillForegroundColor = IndexedColors.Blue.Index;
            sectionHeaderStyle.FillPattern = FillPattern.SolidForeground;
            sectionHeaderStyle.SetFont(boldFont);

            var descriptionStyle = workbook.CreateCellStyle();
            descriptionStyle.CloneStyleFrom(bodyBorderStyle);
            descriptionStyle.Alignment = HorizontalAlignment.Left;
            descriptionStyle.WrapText = true;

            var headerMetaStyle = workbook.CreateCellStyle();
            headerMetaStyle.CloneStyleFrom(headerBorderStyle);
            headerMetaStyle.SetFont(boldFont);

            var headerDateStyle = workbook.CreateCellStyle();
            headerDateStyle.CloneStyleFrom(bodyBorderStyle);
            headerDateStyle.SetFont(boldFont);
            headerDateStyle.FillForegroundColor = IndexedColors.Grey25Percent.Index;
            headerDateStyle.FillPattern = FillPattern.SolidForeground;

            var totalHeaderStyle = workbook.CreateCellStyle();
            totalHeaderStyle.CloneStyleFrom(bodyBorderStyle);
            totalHeaderStyle.SetFont(boldFont);
            totalHeaderStyle.FillForegroundColor = 52;
            totalHeaderStyle.FillPattern = FillPattern.SolidForeground;

            // Creates every cell of rows 0–2 below totalEndColumn, so the later GetCell calls on
            // the header rows find a cell.
            for (var rowIndex = 0; rowIndex <= 2; rowIndex++)
            {
                var row = sheet.CreateRow(rowIndex);
                row.HeightInPoints = 18;
                for (var columnIndex = 0; columnIndex < totalEndColumn; columnIndex++)
                {
                    var cell = row.CreateCell(columnIndex);
                    if (rowIndex == 0)
                    {
                        cell.CellStyle = headerMetaStyle;
                    }
                    else
                    {
                        cell.CellStyle = headerDateStyle;
                    }
                }
            }

            sheet.GetRow(0).GetCell(0).SetCellValue(string.IsNullOrWhiteSpace(organisationName) ? "Organisation" : organisationName);
            if (totalEndColumn > 1)
            {
                sheet.AddMergedRegion(new CellRangeAddress(0, 0, 0, totalEndColumn - 1));
            }

            var headerRow = sheet.GetRow(1);
            headerRow.GetCell(0).SetCellValue("S.NO.");
            headerRow.GetCell(1).SetCellValue("Description");

            var projectRow = sheet.GetRow(2);
            projectRow.GetCell(0).SetCellValue("PROJECT/FACILITY/RIG");
            projectRow.GetCell(0).CellStyle = totalHeaderStyle;
            projectRow.GetCell(0).SetCellValue("PROJECT/FACILITY/RIG");
            // Merges S.NO. and Description into one label cell on the project row.
            sheet.AddMergedRegion(new CellRangeAddress(projectRow.RowNum, projectRow.RowNum, 0, descriptionColumnCount - 1));

            var currentColumn = descriptionColumnCount;
            // Each month block is siteColumnCount wide. Its label, such as Mar-25, goes in the
            // block's first cell, and the site names fill the project row beneath.
            foreach (var month in months)
            {
                var monthRangeStart = currentColumn;
                var monthRangeEnd = currentColumn + siteColumnCount - 1;
                for (var columnIndex = monthRangeStart; columnIndex <= monthRangeEnd; columnIndex++)
                {
                    headerRow.GetCell(columnIndex).CellStyle = headerDateStyle;
                }

                // A merge is only added when the block spans more than one column, so with one
                // site there is no single-cell merge.
                if (monthRangeStart < monthRangeEnd)
                {
                    sheet.AddMergedRegion(new CellRangeAddress(1, 1, monthRangeStart, monthRangeEnd));
                }

                headerRow.GetCell(monthRangeStart).SetCellValue(month.ToString("MMM-yy"));
                if (sites.Any())
                {
                    for (var siteIndex = 0; siteIndex < sites.Count; siteIndex++)
                    {
                        var cell = projectRow.GetCell(monthRangeStart + siteIndex);
                        cell.SetCellValue(sites[siteIndex].SiteName);
                        cell.CellStyle = totalHeaderStyle;
                    }
                }
                else
                {
                    projectRow.GetCell(monthRangeStart).SetCellValue(string.Empty);
                }

                currentColumn += siteColumnCount;
            }

            var totalRangeEnd = totalStartColumn + siteColumnCount - 1;
            if (totalStartColumn < totalRangeEnd)
            {
                sheet.AddMergedRegion(new CellRangeAddress(1, 1, totalStartColumn, totalRangeEnd));
            }

            // The totals header reads, for example, Merged 2024, or Merged 2023-2024 when the
            // range crosses a year.
            var totalRangeLabel = batchResponse.FromMonth.Year != batchResponse.ToMonth.Year
                ? $"{batchResponse.FromMonth.Year}-{batchResponse.ToMonth.Year}"
                : batchResponse.FromMonth.Year.ToString();
            headerRow.GetCell(totalStartColumn).SetCellValue($"Merged {totalRangeLabel}");
            for (var columnIndex = totalStartColumn; columnIndex <= totalRangeEnd; columnIndex++)
            {
                headerRow.GetCell(columnIndex).CellStyle = headerDateStyle;
            }

            if (sites.Any())
            {
                for (var siteIndex = 0; siteIndex < sites.Count; siteIndex++)
                {
                    var cell = projectRow.GetCell(totalStartColumn + siteIndex);
                    cell.SetCellValue(sites[siteIndex].SiteName);
                    cell.CellStyle = totalHeaderStyle;
                }
            }
            else
            {
                projectRow.GetCell(totalStartColumn).SetCellValue(string.Empty);
            }

            // The first response per KpiLookupId is used. Later duplicates are ignored.
            var kpiDictionary = (batchResponse.Kpis ?? new List<MonthlySiteKpiResponseDTO>())
                .GroupBy(x => x.KpiLookupId)
                .ToDictionary(g => g.Key, g => g.First());
            var selectedIds = new HashSet<int>((batchResponse.Kpis ?? new List<MonthlySiteKpiResponseDTO>()).Select(x => x.KpiLookupId));
            // Keeps only lookup entries whose Id appears in the response. They are sorted by
            // Position, with null placed last, then by Description.
            var lookupRows = (lookup ?? new List<PlantKpiDBO>())
                .Where(x => selectedIds.Contains(x.Id))
                .OrderBy(x => x.Position ?? int.MaxValue)
                .ThenBy(x => x.Description)
                .ToList();

            if (!lookupRows.Any())
            {
                // When no lookup entry matches, one row is built per response item, all in a KPIs
                // section. Duplicate ids here each give a row, and all of them read the same first
                // response.
                lookupRows = (batchResponse.Kpis ?? new List<MonthlySiteKpiResponseDTO>())
                    .Select(x => new PlantKpiDBO
                    {
                        Id = x.KpiLookupId,
                        Description = string.IsNullOrWhiteSpace(x.KpiLookupName) ? $"KPI {x.KpiLookupId}" : x.KpiLookupName,
                        Label = "KPIs",
                        Position = int.MaxValue
                    })
                    .ToList();
            }

            // rowIndexCounter begins below the three header rows. sectionIndex and
            // rowNumberInSection give the lettered section headings and the serial numbers inside
            // each section.
            var rowIndexCounter = 3;
            var sectionIndex = 0;
            var rowNumberInSection = 1;
            string currentSection = null;

            foreach (var kpi in lookupRows)
            {
                var section = string.IsNullOrWhiteSpace(kpi.Label) ? "KPIs" : kpi.Label;
                // A new heading starts whenever the label changes from the previous row, ignoring
                // case. A label that comes back after another one, because of Position order, gets
                // a second heading with a new letter.
                if (!string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase))
                {
                    sectionIndex++;
                    rowNumberInSection = 1;
                    var sectionRow = sheet.CreateRow(rowIndexCounter++);
                    sectionRow.HeightInPoints = 18;
                    for (var columnIndex = 0; columnIndex < totalEndColumn; columnIndex++)
                    {
                        sectionRow.CreateCell(columnIndex).CellStyle = sectionHeaderStyle;
                    }
                    sectionRow.GetCell(0).SetCellValue($"{GetExcelSectionLetter(sectionIndex)}. {section}");
                    if (totalEndColumn > 1)
                    {
                        sheet.AddMergedRegion(new CellRangeAddress(sectionRow.RowNum, sectionRow.RowNum, 0, totalEndColumn - 1));
                    }
                    currentSection = section;
                }

                var row = sheet.CreateRow(rowIndexCounter++);
                row.HeightInPoints = 18;
                for (var columnIndex = 0; columnIndex < totalEndColumn; columnIndex++)
                {
                    // Only the Description column wraps. All other columns use the centred
                    // bordered style.
                    row.CreateCell(columnIndex).CellStyle = columnIndex == descriptionColumnCount - 1 ? descriptionStyle : bodyBorderStyle;
                }
                row.GetCell(0).SetCellValue(rowNumberInSection++);
                row.GetCell(1).SetCellValue(kpi.Description ?? string.Empty);

                // A KPI with no response gets an empty DTO, so all its month cells are 0 and, when
                // there are no sites, its total is that DTO's TotalCount.
                var kpiResponse = kpiDictionary.ContainsKey(kpi.Id) ? kpiDictionary[kpi.Id] : new MonthlySiteKpiResponseDTO();
                // Month data is matched by its date part against the first of each month. An item
                // dated 15 March does not match 1 March, and its cells read 0.
                var monthDictionary = (kpiResponse.Data ?? new List<MonthlySiteKpiMonthItemDTO>())
                    .GroupBy(x => x.Month.Date)
                    .ToDictionary(g => g.Key, g => g.First());

                var columnIndexForData = descriptionColumnCount;
                // A running total per site across all months of this one KPI. It restarts for
                // every KPI row.
                var totalsBySite = sites.ToDictionary(x => x.SiteId, x => 0m);

                foreach (var month in months)
                {
                    var monthData = monthDictionary.ContainsKey(month.Date)
                        ? monthDictionary[month.Date]
                        : null;

                    // The first value per SiteId is used. A site with no value for a month counts
                    // as 0 and still adds 0 to its total.
                    var siteValues = (monthData?.SiteValues ?? new List<MonthlySiteKpiSiteValueDTO>())
                        .GroupBy(x => x.SiteId)
                        .ToDictionary(g => g.Key, g => g.First().Count);

                    if (sites.Any())
                    {
                        foreach (var site in sites)
                        {
                            var siteValue = siteValues.ContainsKey(site.SiteId) ? siteValues[site.SiteId] : 0m;
                            // Unlike the daily sheet, values here are written as numbers, so the
                            // spreadsheet can add them up.
                            row.GetCell(columnIndexForData++).SetCellValue(Convert.ToDouble(siteValue));
                            totalsBySite[site.SiteId] += siteValue;
                        }
                    }
                    else
                    {
                        row.GetCell(columnIndexForData++).SetCellValue(0);
                    }
                }

                if (sites.Any())
                {
                    for (var siteIndex = 0; siteIndex < sites.Count; siteIndex++)
                    {
                        var site = sites[siteIndex];
                        row.GetCell(totalStartColumn + siteIndex).SetCellValue(Convert.ToDouble(totalsBySite[site.SiteId]));
                    }
                }
                else
                {
                    // With no sites, the single totals cell shows the response's TotalCount
                    // instead of a sum of the month cells.
                    row.GetCell(totalStartColumn).SetCellValue(Convert.ToDouble(kpiResponse.TotalCount));
                }
            }

            // Widths are in 1/256ths of a character. The Description column is kept wide because
            // its text wraps.
            sheet.SetColumnWidth(0, 1800);
            sheet.SetColumnWidth(1, 14000);
            for (var columnIndex = descriptionColumnCount; columnIndex < totalEndColumn; columnIndex++)
            {
                sheet.SetColumnWidth(columnIndex, 3200);
            }

            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fileStream);
            }
        }

        /// <summary>
        /// Turns a 1-based index into spreadsheet-style letters: 1 gives A, 26 gives Z, 27 gives
        /// AA. Zero or a negative index gives an empty string.
        /// </summary>
        private static string GetExcelSectionLetter(int index)
        {
            if (index <= 0)
            {
                return string.Empty;
            }

            var letters = new System.Text.StringBuilder();
            while (index > 0)
            {
                // Decrementing before each digit makes this base-26 count have no zero digit. For
                // 27: 26 % 26 is 0 so A, then 26 / 26 is 1, which gives a second A, so AA.
                index--;
                letters.Insert(0, (char)('A' + (index % 26)));
                index /= 26;
            }
            return letters.ToString();
        }

        /// <summary>
        /// Loads logo bytes from an http or https URL, or from a local file path that exists. It
        /// returns null for blank input, for any other string, and on any exception.
        /// </summary>
        private static byte[] GetLogoBytes(string logoSource)
        {
            if (string.IsNullOrWhiteSpace(logoSource))
            {
                return null;
            }

            try
            {
                if (logoSource.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || logoSource.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    using (var client = new System.Net.WebClient())
                    {
                        return client.DownloadData(logoSource);
                    }
                }

                if (File.Exists(logoSource))
                {
                    return File.ReadAllBytes(logoSource);
                }
            }
            catch
            {
                // Keep the export resilient even if the logo cannot be loaded.
            }

            return null;
        }

        /// <summary>
        /// Picks a KPI name's fill by case-insensitive prefix after trimming. For example, Manpower
        /// Inhouse (Site) gets yellow, Manhours Vendors gets green, and anything else gets the
        /// default body style.
        /// </summary>
        private static ICellStyle GetDailyKpiNameStyle(
            string kpiName,
            ICellStyle defaultStyle,
            ICellStyle yellowStyle,
            ICellStyle greenStyle)
        {
            var normalized = (kpiName ?? string.Empty).Trim();
            if (normalized.StartsWith("Manpower Inhouse", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Manpower Vendors", StringComparison.OrdinalIgnoreCase))
            {
                return yellowStyle;
            }

            if (normalized.StartsWith("Manhours Inhouse", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Manhours Vendors", StringComparison.OrdinalIgnoreCase))
            {
                return greenStyle;
            }

            return defaultStyle;
        }

        /// <summary>
        /// Used for .xls exports. It writes a header row and text cells, and gives the two
        /// risk-rating columns wrapped text and taller rows.
        /// </summary>
        private static void AddSheetToWorkbook(HSSFWorkbook workbook, DataTable dt, string sheetName)
        {
            // CreateSafeSheetName replaces characters a sheet name cannot hold and shortens long
            // names before the sheet is created.
            var safeSheetName = WorkbookUtil.CreateSafeSheetName(sheetName);
            var excelSheet = workbook.CreateSheet(safeSheetName);

            //create header row
            var headerRow = excelSheet.CreateRow(0);
            for (var i = 0; i < dt.Columns.Count; i++)
            {
                headerRow.CreateCell(i).SetCellValue(dt.Columns[i].ColumnName);
            }

            //populate data
            for (var i = 0; i < dt.Rows.Count; i++)
            {
                var row = excelSheet.CreateRow(i + 1);
                for (var j = 0; j < dt.Columns.Count; j++)
                {
                    var cell = dt.Rows[i][j];

                    var dataCell = row.CreateCell(j);
                    dataCell.SetCellValue(cell != null
                        ? cell.ToString()
                        : string.Empty);

                    string columnName = dt.Columns[j].ColumnName;
                    // Column names are matched exactly, including case.
                    if (columnName == "Risk Rating" || columnName == "Residual Risk Rating")
                    {
                        var cellToEdit = row.GetCell(j);
                        // A new wrap-only style is created for each risk-rating cell, so these
                        // cells have no borders or bold font.
                        var cellStyle = workbook.CreateCellStyle();
                        cellStyle.WrapText = true;
                        cellToEdit.CellStyle = cellStyle;

                        var cellValue = cell != null ? cell.ToString() : string.Empty;
                        // Counts non-empty lines. For example, Low\r\nMedium\r\nHigh gives 3, so
                        // the row is raised to 45 points. A row is only made taller, never
                        // shorter, so the tallest cell in it wins.
                        var lineBreaks = cellValue.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;

                        if (lineBreaks > 1 && row.HeightInPoints < (lineBreaks * 15))
                        {
                            row.HeightInPoints = (lineBreaks * 15);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Used for .xlsx exports. It writes a bold header row and text cells, then sizes each
        /// column to fit its contents.
        /// </summary>
        private static void AddSheetToWorkbook(IWorkbook workbook, DataTable dt, string sheetName)
        {
            var safeSheetName = WorkbookUtil.CreateSafeSheetName(sheetName);
            var excelSheet = workbook.CreateSheet(safeSheetName);

            var boldStyle = workbook.CreateCellStyle();
            var boldFont = workbook.CreateFont();
            boldFont.Boldweight = (short)FontBoldWeight.Bold;
            boldStyle.SetFont(boldFont);

            // Create header row
            var headerRow = excelSheet.CreateRow(0);
            for (var i = 0; i < dt.Columns.Count; i++)
            {
                var headerCell = headerRow.CreateCell(i);
                headerCell.SetCellValue(dt.Columns[i].ColumnName);
                headerCell.CellStyle = boldStyle;
            }

            // Populate data rows
            for (var i = 0; i < dt.Rows.Count; i++)
            {
                var row = excelSheet.CreateRow(i + 1);
                for (var j = 0; j < dt.Columns.Count; j++)
                {
                    var cellValue = dt.Rows[i][j];
                    var dataCell = row.CreateCell(j);
                    dataCell.SetCellValue(cellValue != null ? cellValue.ToString() : string.Empty);
                }
            }

            // Auto-sizing measures the cells already written, so it has to run after all rows are
            // filled.
            for (var columnIndex = 0; columnIndex < dt.Columns.Count; columnIndex++)
            {
                excelSheet.AutoSizeColumn(columnIndex);
            }
        }


        /// <summary>
        /// Writes every header name and field inside double quotes. Quotes within fields are
        /// doubled, and each line ends with Environment.NewLine.
        /// </summary>
        public static void WriteDataToCSV(DataTable dt, string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var dataString = new System.Text.StringBuilder();

            // Header names are quoted as they stand. Only field values get the quote doubling
            // below.
            var columnNames = dt.Columns.Cast<DataColumn>().Select(column => "\"" + column.ColumnName + "\"");
            dataString.AppendLine(string.Join(",", columnNames));
            foreach (DataRow row in dt.Rows)
            {
                var fields = row.ItemArray.Select(field =>
                {
                    string fieldString = (field ?? "").ToString();
                    // Escapes double quotes by doubling them
                    fieldString = fieldString.Replace("\"", "\"\"");
                    // Wraps every field in double quotes
                    return string.Format("\"{0}\"", fieldString);
                });
                dataString.AppendLine(string.Join(",", fields));
            }

            // Write the string to a file
            File.WriteAllText(filePath, dataString.ToString());
        }

        /// <summary>
        /// Writes the given lines first and then the table. The header names are unquoted and each
        /// field is wrapped in quotes as it stands, without doubling quotes inside it.
        /// </summary>
        public static void WriteDataToCSVWithInstruction(DataTable dt, string filePath, string[] instructionLine)
        {
            var dataString = new System.Text.StringBuilder();

            // Each instruction line is written on its own line, followed directly by the header
            // line.
            foreach (string instruction in instructionLine)
            {
                dataString.AppendLine(instruction);
            }

            var columnNames = dt.Columns.Cast<DataColumn>().Select(column => column.ColumnName);
            dataString.AppendLine(string.Join(",", columnNames));
            foreach (DataRow row in dt.Rows)
            {
                // ReadCSV's splitter removes these wrapping quotes again when the file is read
                // back.
                var fields = row.ItemArray.Select(field => string.Format("\"{0}\"", (field ?? "").ToString()));
                dataString.AppendLine(string.Join(",", fields));
            }

            // Write the string to a file
            File.WriteAllText(filePath, dataString.ToString());
        }
        /// <summary>
        /// Returns the first linesToRemove lines after the same trimming and newline handling that
        /// ReadCSV uses. These are exactly the lines ReadCSV skips for the same ImportFileType, or
        /// fewer if the file is shorter.
        /// </summary>
        public static String[] GetInstructionLines(string csvPath, ImportFileType importFileType)
        {
            var csvData = File.ReadAllText(csvPath).Trim();
            var linesToRemove = (int)importFileType;
            csvData = csvData.Replace("\r\n", "\n");
            csvData = csvData.Replace("\r", "\n");
            csvData = csvData.Replace("\n\n", "\n");
            var allLines = csvData
                .Split('\n')
                .Take(linesToRemove)
                .ToArray();

            return allLines;

        }

    }
}

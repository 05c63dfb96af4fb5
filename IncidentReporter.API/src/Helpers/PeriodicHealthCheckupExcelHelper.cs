/*
 * Builds EPPlus Excel workbooks of periodic medical checkup results, and derives the test
 * parameters they show from JSON setup configuration and checkup data. ExportDetailsWorkbook
 * writes one sheet for one user: a context block, a user details block, then a matrix for each
 * section with a row per parameter and a column per checkup. ExportPmcBulkMultiSheet writes one
 * sheet per parameter, with a row per user and a column per distinct checkup date. Both fill each
 * value cell through WriteCheckupValueCell. It finds the parameter's check in a checkup's JSON by
 * Id or name, writes its display value, shades out-of-range numbers and turns file paths into
 * media server URLs. The Extract methods build parameter definitions, and
 * EnrichParametersFromCheckupData can fill in blank units and ranges.
 */
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IncidentReporter.API.Helpers
{
    public static class PeriodicHealthCheckupExcelHelper
    {
        /// <summary>
        /// Placeholder written wherever a label value, unit, range, date or check value is missing
        /// or blank, so no exported cell is left empty.
        /// </summary>
        private const string EmptyCellValue = "-";
        /// <summary>
        /// Used for checkup dates, date of joining and date column headers, always with the
        /// invariant culture so month abbreviations do not change with the server locale.
        /// </summary>
        private const string CheckupDateFormat = "dd-MMM-yyyy";

        /// <summary>
        /// Check Type values that become parameters in both Extract methods; the lookup is
        /// case-insensitive and is done on the trimmed Type, so checks with any other or missing
        /// Type are skipped entirely.
        /// </summary>
        private static readonly HashSet<string> ExportableCheckTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "range",
            "number",
            "text",
            "file",
            "number",
            "freetext"
        };

        /// <summary>
        /// Writes a single sheet. The context block fills rows 1–3 and row 4 stays blank. The user
        /// details heading goes on row 5 with its data on rows 6–7, and row 8 stays blank. The
        /// results matrix starts on row 9. Each Write method returns the next free row, and the
        /// extra increments leave those blank separator rows.
        /// </summary>
        public static byte[] ExportDetailsWorkbook(PeriodicHealthCheckupDetailsExportContext context)
        {

            using (var package = new ExcelPackage())
            {
                var ws = package.Workbook.Worksheets.Add("Periodic Medical Checkup");
                var row = 1;

                row = WriteContextSection(ws, row, context);
                row += 1;
                row = WriteUserDetailsSection(ws, row, context.UserDetails);
                row += 1;
                row = WriteResultsMatrix(ws, row, context);

                // Autofits every used column once at the end, after all sections are written, so
                // widths reflect the longest value anywhere in the sheet.
                ws.Cells[ws.Dimension.Address].AutoFitColumns();
                return package.GetAsByteArray();
            }
        }

        private static int WriteContextSection(ExcelWorksheet ws, int row, PeriodicHealthCheckupDetailsExportContext context)
        {
            // Each call writes one label/value pair and advances one row, so Site, User and
            // checkup type land on three consecutive rows.
            row = WriteLabelValueRow(ws, row, "Site", context.SiteName);
            row = WriteLabelValueRow(ws, row, "User", context.UserName);
            row = WriteLabelValueRow(ws, row, "Periodic Medical Checkup Type", context.HealthCheckupTypeName);
            return row;
        }

        private static int WriteLabelValueRow(ExcelWorksheet ws, int row, string label, string value)
        {
            ws.Cells[row, 1].Value = label + ":";
            ws.Cells[row, 1].Style.Font.Bold = true;
            // Blank or whitespace values show as the placeholder rather than an empty cell.
            ws.Cells[row, 2].Value = string.IsNullOrWhiteSpace(value) ? EmptyCellValue : value;
            return row + 1;
        }

        private static int WriteUserDetailsSection(
            ExcelWorksheet ws,
            int row,
            PeriodicHealthUserDetailsResponseDto userDetails)
        {
            ws.Cells[row, 1].Value = "User Details";
            // The heading is merged across columns A–D to span the two label/value pairs written
            // below it.
            ws.Cells[row, 1, row, 4].Merge = true;
            ApplySectionHeaderStyle(ws.Cells[row, 1]);
            row++;

            // A null userDetails makes every value null here, so all four fields print as the
            // placeholder rather than throwing.
            var age = userDetails?.Age;
            var department = userDetails?.Department;
            // Formatted to text before the blank check so a missing date of joining also falls
            // through to the placeholder.
            var doj = userDetails?.DateOfJoining?.ToString(CheckupDateFormat, CultureInfo.InvariantCulture);
            var experience = userDetails?.ExperienceInGalbetia;

            ws.Cells[row, 1].Value = "Age";
            ws.Cells[row, 1].Style.Font.Bold = true;
            ws.Cells[row, 2].Value = string.IsNullOrWhiteSpace(age) ? EmptyCellValue : age;
            ws.Cells[row, 3].Value = "Department";
            ws.Cells[row, 3].Style.Font.Bold = true;
            ws.Cells[row, 4].Value = string.IsNullOrWhiteSpace(department) ? EmptyCellValue : department;
            row++;

            ws.Cells[row, 1].Value = "Date of Joining";
            ws.Cells[row, 1].Style.Font.Bold = true;
            ws.Cells[row, 2].Value = string.IsNullOrWhiteSpace(doj) ? EmptyCellValue : doj;
            ws.Cells[row, 3].Value = "Experience";
            ws.Cells[row, 3].Style.Font.Bold = true;
            ws.Cells[row, 4].Value = string.IsNullOrWhiteSpace(experience) ? EmptyCellValue : experience;

            // Returns the row after the second data row; the heading row is not counted twice
            // because row was already advanced past it.
            return row + 1;
        }

        /// <summary>
        /// Writes checkup detail results per section:
        /// heading, metadata rows (Department / Process / Checkup Date per checkup column),
        /// a Parameters / Units / Normal Range header row and one row per parameter.
        /// </summary>
        private static int WriteResultsMatrix(
            ExcelWorksheet ws,
            int row,
            PeriodicHealthCheckupDetailsExportContext context)
        {
            // Null column or parameter lists are treated as empty so the layout code below never
            // has to check for null.
            var columns = context.CheckupColumns ?? new List<PeriodicHealthCheckupResponseDto>();
            var parameters = context.Parameters ?? new List<PeriodicHealthCheckupParameterDefinition>();

            // With no parameters only a single message line is written; no section headings or
            // metadata rows appear even if checkup columns exist.
            if (!parameters.Any())
            {
                ws.Cells[row, 1].Value = "No test parameters configured.";
                return row + 1;
            }

            // Parameters are grouped by section name, with null names joining the blank group, and
            // groups are ordered by their lowest SectionRank. GroupBy keeps the order in which
            // parameters first appear, so parameters inside a section stay in extraction order.
            var orderedGroups = parameters
                .GroupBy(p => p.SectionName ?? string.Empty)
                .OrderBy(g => g.Min(p => p.SectionRank))
                .ToList();

            foreach (var sectionGroup in orderedGroups)
            {
                var sectionTitle = string.IsNullOrWhiteSpace(sectionGroup.Key) ? "Test results" : sectionGroup.Key;
                ws.Cells[row, 1].Value = sectionTitle;
                // Merges the heading across the three fixed columns plus one per checkup column.
                // With 2 checkups it spans columns 1–5; with none it still spans 1–3.
                var headerMergeEnd = Math.Max(3, 3 + columns.Count);
                ws.Cells[row, 1, row, headerMergeEnd].Merge = true;
                ApplySectionHeaderStyle(ws.Cells[row, 1]);
                row++;

                // Each section uses four fixed rows before its data. If the heading is on row 9,
                // Department is row 10, Process row 11, Checkup Date row 12, the Parameters header
                // row 13, and parameter values start on row 14.
                var rowDept = row;
                var rowProcess = row + 1;
                var rowDate = row + 2;
                var rowHeader = row + 3;
                var dataStart = row + 4;

                var valueColFirst = 4;
                // Last value column for header shading. Values start in column 4, so 2 checkups
                // end at column 5. With no checkups the Max keeps shading across the three fixed
                // columns.
                var lastCol = Math.Max(3, valueColFirst + columns.Count - 1);

                // The Department/Process/Checkup Date labels sit in column 3 so they line up
                // directly to the left of the per-checkup values in columns 4 onward.
                WriteValueColumnPropertyLabel(ws, rowDept, 3, "Department");
                WriteColumnHeaderCells(ws, rowDept, columns, valueColFirst, c => c.DepartmentName);

                WriteValueColumnPropertyLabel(ws, rowProcess, 3, "Process");
                WriteColumnHeaderCells(ws, rowProcess, columns, valueColFirst, c => c.ProcessName);

                WriteValueColumnPropertyLabel(ws, rowDate, 3, "Checkup Date");
                WriteColumnHeaderCells(
                    ws,
                    rowDate,
                    columns,
                    valueColFirst,
                    c => FormatCheckupDate(c.CheckupDate));

                WriteStaticHeaderCells(ws, rowHeader);
                ApplyMatrixHeaderStyle(ws, rowDept, lastCol);
                ApplyMatrixHeaderStyle(ws, rowProcess, lastCol);
                ApplyMatrixHeaderStyle(ws, rowDate, lastCol);
                ApplyMatrixHeaderStyle(ws, rowHeader, lastCol);

                // One row per parameter in the section. Columns 1–3 hold name, unit and range, and
                // each checkup column gets that parameter's value from its own checkup data.
                for (var pIdx = 0; pIdx < sectionGroup.Count(); pIdx++)
                {
                    var dataRow = dataStart + pIdx;
                    var param = sectionGroup.ElementAt(pIdx);
                    ws.Cells[dataRow, 1].Value = param.Name;
                    ws.Cells[dataRow, 2].Value = string.IsNullOrWhiteSpace(param.Unit) ? EmptyCellValue : param.Unit;
                    ws.Cells[dataRow, 3].Value = string.IsNullOrWhiteSpace(param.NormalRange) ? EmptyCellValue : param.NormalRange;

                    for (var colIdx = 0; colIdx < columns.Count; colIdx++)
                    {
                        WriteCheckupValueCell(
                            ws,
                            dataRow,
                            valueColFirst + colIdx,
                            columns[colIdx].CheckupData, param);
                    }
                }

                // Skips one blank row after the last parameter. A section with 3 parameters
                // starting data at row 14 ends at row 16, so the next heading is written on row
                // 18.
                row = dataStart + sectionGroup.Count() + 1;
            }

            return row;
        }

        private static void WriteValueColumnPropertyLabel(ExcelWorksheet ws, int row, int labelCol, string label)
        {
            ws.Cells[row, labelCol].Value = label;
            ws.Cells[row, labelCol].Style.Font.Bold = true;
        }

        private static void WriteStaticHeaderCells(ExcelWorksheet ws, int row)
        {
            ws.Cells[row, 1].Value = "Parameters";
            ws.Cells[row, 2].Value = "Units";
            ws.Cells[row, 3].Value = "Normal Range";
        }

        /// <summary>
        /// Writes one cell per checkup column starting at firstValueCol, in the same order as the
        /// columns list. Column i of the matrix therefore always matches columns[i] in the header
        /// rows and in the value rows.
        /// </summary>
        private static void WriteColumnHeaderCells(
            ExcelWorksheet ws,
            int row,
            List<PeriodicHealthCheckupResponseDto> columns,
            int firstValueCol,
            Func<PeriodicHealthCheckupResponseDto, string> selector)
        {
            for (var i = 0; i < columns.Count; i++)
            {
                var value = selector(columns[i]);
                ws.Cells[row, firstValueCol + i].Value = string.IsNullOrWhiteSpace(value) ? EmptyCellValue : value;
            }
        }

        /// <summary>
        /// Styles only the given cell, which for merged headings is the top-left cell that Excel
        /// displays for the whole merged range.
        /// </summary>
        private static void ApplySectionHeaderStyle(ExcelRange cell)
        {
            cell.Style.Font.Bold = true;
            cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
            cell.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(189, 215, 238));
            cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
        }

        /// <summary>
        /// Shades the full row from column 1 to lastCol, including the blank cells in columns 1–2
        /// of the metadata rows.
        /// </summary>
        private static void ApplyMatrixHeaderStyle(ExcelWorksheet ws, int row, int lastCol)
        {
            var range = ws.Cells[row, 1, row, lastCol];
            range.Style.Font.Bold = true;
            range.Style.Fill.PatternType = ExcelFillStyle.Solid;
            range.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(217, 217, 217));
            range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            range.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        }

        /// <summary>
        /// Returns an empty list for a null config, a missing or non-array Sections value, or
        /// sections without a Checks array. Checks with a non-exportable Type or a blank Check name
        /// are left out.
        /// </summary>
        public static List<PeriodicHealthCheckupParameterDefinition> ExtractParametersFromConfig(JObject config)
        {
            var definitions = new List<PeriodicHealthCheckupParameterDefinition>();
            if (config == null)
            {
                return definitions;
            }

            var sections = config["Sections"] as JArray;
            if (sections == null)
            {
                return definitions;
            }

            // Sections are sorted by Rank, with a missing Rank counting as 0. OrderBy is stable,
            // so equal ranks keep their JSON order and the output list is already in section
            // order.
            foreach (var section in sections.OrderBy(s => s["Rank"]?.Value<int>() ?? 0).ToList())
            {
                var sectionName = section["SectionName"]?.ToString();
                // Each definition records its section's name and rank so WriteResultsMatrix can
                // regroup and reorder them later.
                var sectionRank = section["Rank"]?.Value<int>() ?? 0;
                var checks = section["Checks"] as JArray;
                if (checks == null)
                {
                    continue;
                }

                foreach (var check in checks)
                {
                    if (!IsExportableCheck(check))
                    {
                        continue;
                    }

                    var name = check["Check"]?.ToString();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    // The unit and normal range are resolved from the check itself using the
                    // fallback chains in GetUnitFromCheck and GetNormalRangeFromCheck.
                    var unit = GetUnitFromCheck(check);
                    definitions.Add(new PeriodicHealthCheckupParameterDefinition
                    {
                        CheckId = check["Id"]?.ToString(),
                        Name = name,
                        Unit = unit,
                        NormalRange = GetNormalRangeFromCheck(check),
                        SectionName = sectionName,
                        SectionRank = sectionRank
                    });
                }
            }

            return definitions;
        }

        /// <summary>
        /// Builds parameter definitions from checkup detail payload,
        /// including Unit and Normal Range from CheckConfiguration / MetaData.
        /// </summary>
        public static List<PeriodicHealthCheckupParameterDefinition> ExtractParametersFromCheckupData(JObject checkupData)
        {
            var definitions = new List<PeriodicHealthCheckupParameterDefinition>();
            // Uses the same section ordering, type filtering and fallback rules as the
            // setup-config version, but reads a checkup's own payload. A null payload or missing
            // Sections yields an empty list.
            var sections = checkupData?["Sections"] as JArray;
            if (sections == null)
            {
                return definitions;
            }

            foreach (var section in sections.OrderBy(s => s["Rank"]?.Value<int>() ?? 0))
            {
                var sectionName = section["SectionName"]?.ToString();
                var sectionRank = section["Rank"]?.Value<int>() ?? 0;
                var checks = section["Checks"] as JArray;
                if (checks == null)
                {
                    continue;
                }

                foreach (var check in checks)
                {
                    if (!IsExportableCheck(check))
                    {
                        continue;
                    }

                    var name = check["Check"]?.ToString();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    var unit = GetUnitFromCheck(check);

                    definitions.Add(new PeriodicHealthCheckupParameterDefinition
                    {
                        CheckId = check["Id"]?.ToString(),
                        Name = name,
                        Unit = unit,
                        NormalRange = GetNormalRangeFromCheck(check),
                        SectionName = sectionName,
                        SectionRank = sectionRank
                    });
                }
            }

            return definitions;
        }

        /// <summary>
        /// Fills missing Unit / Normal Range on setup parameters from matching checkup data checks.
        /// </summary>
        public static void EnrichParametersFromCheckupData(
            List<PeriodicHealthCheckupParameterDefinition> parameters,
            JObject checkupData)
        {
            // Nothing is done when there is nothing to enrich or no payload to read from. The list
            // is changed in place and nothing is returned.
            if (parameters == null || !parameters.Any() || checkupData == null)
            {
                return;
            }

            // The lookup is built once per call from the payload's exportable checks and is then
            // shared by every parameter.
            var lookup = BuildCheckupDataParameterLookup(checkupData);
            foreach (var param in parameters)
            {
                if (!TryGetMatchingCheckupParameter(param, lookup, out var source))
                {
                    continue;
                }

                // Only blank values are filled; a unit or range already present on the setup
                // parameter is never overwritten by the checkup data.
                if (string.IsNullOrWhiteSpace(param.Unit) && !string.IsNullOrWhiteSpace(source.Unit))
                {
                    param.Unit = source.Unit;
                }

                if (string.IsNullOrWhiteSpace(param.NormalRange) && !string.IsNullOrWhiteSpace(source.NormalRange))
                {
                    param.NormalRange = source.NormalRange;
                }
            }
        }

        /// <summary>
        /// Indexes the payload's parameter definitions under both their CheckId and their Name in
        /// one case-insensitive dictionary. When two checks share a key, the first in section order
        /// is kept because existing keys are never replaced.
        /// </summary>
        private static Dictionary<string, PeriodicHealthCheckupParameterDefinition> BuildCheckupDataParameterLookup(
            JObject checkupData)
        {
            var lookup = new Dictionary<string, PeriodicHealthCheckupParameterDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var definition in ExtractParametersFromCheckupData(checkupData))
            {
                if (!string.IsNullOrWhiteSpace(definition.CheckId) && !lookup.ContainsKey(definition.CheckId))
                {
                    lookup[definition.CheckId] = definition;
                }

                if (!string.IsNullOrWhiteSpace(definition.Name) && !lookup.ContainsKey(definition.Name))
                {
                    lookup[definition.Name] = definition;
                }
            }

            return lookup;
        }

        /// <summary>
        /// Tries the parameter's CheckId first and falls back to its Name, so an Id match takes
        /// precedence whenever the parameter has a non-blank Id.
        /// </summary>
        private static bool TryGetMatchingCheckupParameter(
            PeriodicHealthCheckupParameterDefinition parameter,
            Dictionary<string, PeriodicHealthCheckupParameterDefinition> lookup,
            out PeriodicHealthCheckupParameterDefinition source)
        {
            source = null;
            if (parameter == null || lookup == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(parameter.CheckId)
                && lookup.TryGetValue(parameter.CheckId, out source))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(parameter.Name)
                && lookup.TryGetValue(parameter.Name, out source))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A check without a Type, or with a blank one, is never exported.
        /// </summary>
        private static bool IsExportableCheck(JToken check)
        {
            var type = check["Type"]?.ToString();
            if (string.IsNullOrWhiteSpace(type))
            {
                return false;
            }

            return ExportableCheckTypes.Contains(type.Trim());
        }

        /// <summary>
        /// Unit precedence is MetaData.Unit, then the range configuration's "unit" or "Unit", then
        /// CheckConfiguration.Unit, then an empty string. The first non-blank value wins.
        /// </summary>
        private static string GetUnitFromCheck(JToken check)
        {
            var unit = check["MetaData"]?["Unit"]?.ToString();
            if (!string.IsNullOrWhiteSpace(unit))
            {
                return unit;
            }

            var rangeConfig = GetRangeConfiguration(check);
            // If a lowercase "unit" key exists its text is used, even when blank, and "Unit" is
            // only read when "unit" is absent.
            unit = rangeConfig?["unit"]?.ToString() ?? rangeConfig?["Unit"]?.ToString();
            if (!string.IsNullOrWhiteSpace(unit))
            {
                return unit;
            }

            return check["CheckConfiguration"]?["Unit"]?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Normal range from MetaData first, then CheckConfiguration.RangeConfiguration, then CheckConfiguration.
        /// </summary>
        private static string GetNormalRangeFromCheck(JToken check)
        {
            var normalRange = GetNormalRangeFromToken(check["MetaData"]);
            if (!string.IsNullOrWhiteSpace(normalRange))
            {
                return normalRange;
            }

            normalRange = GetNormalRangeFromToken(GetRangeConfiguration(check));
            if (!string.IsNullOrWhiteSpace(normalRange))
            {
                return normalRange;
            }

            // CheckConfiguration itself is the last place tried; an empty string comes back when
            // none of the three places has a min or max.
            return GetNormalRangeFromToken(check["CheckConfiguration"]);
        }

        private static JToken GetRangeConfiguration(JToken check)
        {
            return check["CheckConfiguration"]?["RangeConfiguration"];
        }

        /// <summary>
        /// Reads the first present key among minValue/MinValue/Min and maxValue/MaxValue/Max. For
        /// example, minValue 70 and maxValue 100 give "70 - 100". Only a min of 70 gives "70", and
        /// neither gives an empty string.
        /// </summary>
        private static string GetNormalRangeFromToken(JToken token)
        {
            if (token == null)
            {
                return string.Empty;
            }

            // JSON property lookup is case-sensitive, so the three spellings are tried in order. A
            // key that exists with a null value still stops the chain and counts as missing.
            var min = token["minValue"] ?? token["MinValue"] ?? token["Min"];
            var max = token["maxValue"] ?? token["MaxValue"] ?? token["Max"];
            var minText = min?.ToString();
            var maxText = max?.ToString();
            var hasMin = !string.IsNullOrWhiteSpace(minText);
            var hasMax = !string.IsNullOrWhiteSpace(maxText);

            if (hasMin && hasMax)
            {
                return $"{minText} - {maxText}";
            }

            if (hasMin)
            {
                return minText;
            }

            if (hasMax)
            {
                return maxText;
            }

            return string.Empty;
        }

        /// <summary>
        /// Fills one matrix cell for one parameter in one checkup. If no matching check exists,
        /// only the placeholder is written, with no wrap, alignment or highlight styling.
        /// </summary>
        private static void WriteCheckupValueCell(
            ExcelWorksheet ws,
            int row,
            int col,
            JObject checkupData,
            PeriodicHealthCheckupParameterDefinition parameter)
        {
            if (!TryFindCheck(checkupData, parameter, out var check))
            {
                ws.Cells[row, col].Value = EmptyCellValue;
                return;
            }

            // Wrap and top alignment let multi-line values, such as several attachment URLs joined
            // by newlines, show one per line.
            var displayValue = ResolveCheckExportValue(check);
            var cell = ws.Cells[row, col];
            cell.Value = displayValue;
            cell.Style.WrapText = true;
            cell.Style.VerticalAlignment = ExcelVerticalAlignment.Top;

            // The range is compared against the parameter's NormalRange, not against range data
            // inside the check being written.
            if (IsOutsideNormalRange(check, parameter))
            {
                ApplyAbnormalValueStyle(cell);
            }

            // File checks become a clickable hyperlink only when they resolve to exactly one
            // absolute URL. With several URLs the cell keeps the text list but is still underlined
            // and blue.
            if (IsFileCheck(check))
            {
                var attachmentUrls = GetFileAttachmentUrls(check);
                if (attachmentUrls.Count == 1
                    && Uri.TryCreate(attachmentUrls[0], UriKind.Absolute, out var singleUri))
                {
                    cell.Hyperlink = singleUri;
                }

                if (attachmentUrls.Any())
                {
                    cell.Style.Font.UnderLine = true;
                    cell.Style.Font.Color.SetColor(Color.Blue);
                }
            }
        }

        /// <summary>
        /// Flags a value only when every step succeeds. The parameter must have a normal range, the
        /// normalized check type must be number, range, score or rating, the range text must parse
        /// as a min–max pair and the value must parse as a number. Any failure means no highlight.
        /// </summary>
        private static bool IsOutsideNormalRange(
            JToken check,
            PeriodicHealthCheckupParameterDefinition parameter)
        {
            if (check == null || parameter == null || string.IsNullOrWhiteSpace(parameter.NormalRange))
            {
                return false;
            }

            var normalizedType = CheckValueProcessor.NormalizeCheckType(check["Type"]?.ToString()).ToLowerInvariant();
            if (normalizedType != "number" && normalizedType != "range" && normalizedType != "score" && normalizedType != "rating")
            {
                return false;
            }

            if (!TryParseNormalRange(parameter.NormalRange, out var minValue, out var maxValue))
            {
                return false;
            }

            if (!TryParseNumericCheckValue(check, out var numericValue))
            {
                return false;
            }

            // Bounds are inclusive. With a normal range of "70 - 100", a value of 100 is normal,
            // while 100.5 or 69 is flagged.
            return numericValue < minValue || numericValue > maxValue;
        }

        /// <summary>
        /// Needs both a min and a max; a single bound such as "70" does not match the pattern, so
        /// that parameter is never highlighted.
        /// </summary>
        private static bool TryParseNormalRange(string normalRange, out double minValue, out double maxValue)
        {
            minValue = double.MinValue;
            maxValue = double.MaxValue;

            if (string.IsNullOrWhiteSpace(normalRange))
            {
                return false;
            }

            // Matches two signed decimals separated by a hyphen or "to", with optional spaces. "70
            // - 100" gives 70 and 100, and "3.5 to 5.5" gives 3.5 and 5.5. Only the first such
            // pair in the text is used.
            var regex = new Regex(
                @"(?<min>[-+]?\d*\.?\d+)\s*(?:-|to)\s*(?<max>[-+]?\d*\.?\d+)",
                RegexOptions.IgnoreCase);
            var match = regex.Match(normalRange.Trim());

            if (!match.Success)
            {
                return false;
            }

            // The named groups are parsed with the same culture fallbacks as check values, so both
            // sides of the comparison are parsed alike.
            if (!TryParseDouble(match.Groups["min"].Value, out minValue)
                || !TryParseDouble(match.Groups["max"].Value, out maxValue))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// JSON numbers are used directly. Strings are trimmed and parsed, so "98.6" gives 98.6,
        /// while null, blank or non-numeric text such as a word returns false and leaves the cell
        /// unhighlighted.
        /// </summary>
        private static bool TryParseNumericCheckValue(JToken check, out double numericValue)
        {
            numericValue = 0;
            var valueToken = check?["Value"];
            if (valueToken == null || valueToken.Type == JTokenType.Null)
            {
                return false;
            }

            if (valueToken.Type == JTokenType.Integer || valueToken.Type == JTokenType.Float)
            {
                numericValue = valueToken.Value<double>();
                return true;
            }

            var text = valueToken.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return TryParseDouble(text.Trim(), out numericValue);
        }

        /// <summary>
        /// Tries the invariant culture, then the server's current culture, then the text with
        /// commas replaced by dots. The first attempt that parses decides the result.
        /// </summary>
        private static bool TryParseDouble(string text, out double result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            if (double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
            {
                return true;
            }

            return double.TryParse(text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Sets a light red fill with a dark red font on the given cell.
        /// </summary>
        private static void ApplyAbnormalValueStyle(ExcelRange cell)
        {
            if (cell == null)
            {
                return;
            }

            cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
            cell.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(255, 199, 206));
            cell.Style.Font.Color.SetColor(Color.FromArgb(156, 0, 6));
        }

        /// <summary>
        /// File checks show their attachment URLs; every other type goes through
        /// CheckValueProcessor. A blank result or "N/A" in any letter case becomes the placeholder.
        /// </summary>
        private static string ResolveCheckExportValue(JToken check)
        {
            if (IsFileCheck(check))
            {
                return FormatFileCheckAttachmentLinks(check);
            }

            var resolved = CheckValueProcessor.ResolveCheckValue(check, null, true);
            if (!string.IsNullOrWhiteSpace(resolved)
                && !string.Equals(resolved, "N/A", StringComparison.OrdinalIgnoreCase))
            {
                return resolved;
            }

            return EmptyCellValue;
        }

        private static bool IsFileCheck(JToken check)
        {
            return string.Equals(check?["Type"]?.ToString(), "file", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns each stored path into a full URL and puts one per line. If there are no paths, or
        /// every URL comes out blank, the placeholder is returned.
        /// </summary>
        private static string FormatFileCheckAttachmentLinks(JToken check)
        {
            var filePaths = GetFileCheckPaths(check["Value"]);
            if (!filePaths.Any())
            {
                return EmptyCellValue;
            }

            // The media server base URL is read from the MEDIA_SERVER_URL app setting on every
            // call; a missing setting behaves like an empty base.
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;
            var lines = filePaths
                .Select(path => CombineMediaServerUrl(mediaServerUrl, path))
                .Where(url => !string.IsNullOrWhiteSpace(url))
                .ToList();

            if (!lines.Any())
            {
                return EmptyCellValue;
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Accepts either a JSON array of paths or a single scalar value. Blank entries are
        /// dropped, and a null or missing value yields an empty list.
        /// </summary>
        private static List<string> GetFileCheckPaths(JToken valueToken)
        {
            var paths = new List<string>();
            if (valueToken == null || valueToken.Type == JTokenType.Null)
            {
                return paths;
            }

            if (valueToken.Type == JTokenType.Array)
            {
                foreach (var item in (JArray)valueToken)
                {
                    var path = item?.ToString();
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        paths.Add(path);
                    }
                }
            }
            else
            {
                var path = valueToken.ToString();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    paths.Add(path);
                }
            }

            return paths;
        }

        /// <summary>
        /// Builds the same URL list as FormatFileCheckAttachmentLinks, but as a list, so the caller
        /// can count the URLs and decide whether to set a hyperlink.
        /// </summary>
        private static List<string> GetFileAttachmentUrls(JToken check)
        {
            if (check == null)
            {
                return new List<string>();
            }

            var valueToken = check["Value"];
            if (valueToken == null || valueToken.Type == JTokenType.Null)
            {
                return new List<string>();
            }

            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] ?? string.Empty;
            return GetFileCheckPaths(valueToken)
                .Select(path => CombineMediaServerUrl(mediaServerUrl, path))
                .Where(url => !string.IsNullOrWhiteSpace(url))
                .ToList();
        }

        /// <summary>
        /// Full http or https paths are kept as given, and a missing base leaves the path relative.
        /// Otherwise exactly one slash joins base and path, so a base of "B/" and a path of
        /// "/docs\\a.pdf" become "B/docs/a.pdf". Backslashes always become forward slashes.
        /// </summary>
        private static string CombineMediaServerUrl(string mediaServerUrl, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            if (relativePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || relativePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return relativePath.Replace("\\", "/");
            }

            // Without a configured base the result stays relative. Uri.TryCreate with
            // UriKind.Absolute then fails, so such a cell gets no hyperlink.
            if (string.IsNullOrWhiteSpace(mediaServerUrl))
            {
                return relativePath.Replace("\\", "/");
            }

            var baseUrl = mediaServerUrl.TrimEnd('/');
            var path = relativePath.TrimStart('/');
            return (baseUrl + "/" + path).Replace("\\", "/");
        }

        private static bool TryGetFirstAttachmentUri(string displayValue, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(displayValue) || string.Equals(displayValue, EmptyCellValue, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var firstLine = displayValue.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));

            return !string.IsNullOrWhiteSpace(firstLine)
                   && Uri.TryCreate(firstLine, UriKind.Absolute, out uri);
        }

        /// <summary>
        /// Searches every section and check of one checkup's payload in order. The check's Type is
        /// not consulted here, and a null payload or missing Sections means no match.
        /// </summary>
        private static bool TryFindCheck(JObject checkupData, PeriodicHealthCheckupParameterDefinition parameter, out JToken check)
        {
            check = null;
            if (checkupData == null)
            {
                return false;
            }

            var sections = checkupData["Sections"] as JArray;
            if (sections == null)
            {
                return false;
            }

            foreach (var section in sections)
            {
                var checks = section["Checks"] as JArray;
                if (checks == null)
                {
                    continue;
                }

                foreach (var item in checks)
                {
                    var checkId = item["Id"]?.ToString();
                    var checkName = item["Check"]?.ToString();
                    // A check matches on either Id or name, case-insensitively. An Id match wins
                    // over a name match; otherwise the first name match in section order is used.
                    // An empty parameter CheckId never matches by Id.
                    var matchesId = !string.IsNullOrWhiteSpace(parameter.CheckId)
                                    && string.Equals(checkId, parameter.CheckId, StringComparison.OrdinalIgnoreCase);
                    var matchesName = string.Equals(checkName, parameter.Name, StringComparison.OrdinalIgnoreCase);

                    if (matchesId)
                    {
                        check = item;
                        return true;
                    }

                    if (matchesName && check == null)
                    {
                        check = item;
                    }
                }
            }

            return check != null;
        }

        /// <summary>
        /// A missing checkup date prints as the placeholder.
        /// </summary>
        private static string FormatCheckupDate(DateTime? checkupDate)
        {
            return checkupDate?.ToString(CheckupDateFormat, CultureInfo.InvariantCulture) ?? EmptyCellValue;
        }

        /// <summary>
        /// Builds one worksheet per parameter. Parameters come from the setup config first; if it
        /// yields none, they are collected from the list-page checkups. Values are then laid out by
        /// user row and checkup date column.
        /// </summary>
        public static byte[] ExportPmcBulkMultiSheet(PeriodicHealthCheckupMultiSheetExportContext context)
        {

            using (var package = new ExcelPackage())
            {
                // The setup config defines the parameter list whenever it yields at least one
                // exportable check; checkup payloads are only used when it yields none.
                var parameters = ExtractParametersFromConfig(context.SetupConfig);

                if (parameters == null || !parameters.Any())
                {
                    parameters = new List<PeriodicHealthCheckupParameterDefinition>();
                    foreach (var cat in context.ListPageCheckups ?? new List<PeriodicHealthCheckupResponseDto>())
                    {
                        var catParams = ExtractParametersFromCheckupData(cat.CheckupData);
                        foreach (var p in catParams)
                        {
                            // Deduplicated by CheckId across checkups, or by name when the Id is
                            // missing. The first checkup to contain a check supplies its unit and range.
                            if (!parameters.Any(existing => string.IsNullOrWhiteSpace(p.CheckId)
                                    ? string.IsNullOrWhiteSpace(existing.CheckId) && string.Equals(existing.Name, p.Name, StringComparison.OrdinalIgnoreCase)
                                    : existing.CheckId == p.CheckId))
                            {
                                parameters.Add(p);
                            }
                        }
                    }
                }

                // With no parameters or no user entries, the workbook gets a single empty sheet
                // named "No Data".
                if (!parameters.Any() || context.UserEntries == null || !context.UserEntries.Any())
                {
                    package.Workbook.Worksheets.Add("No Data");
                    return package.GetAsByteArray();
                }

                // Pre-build checks dictionary (UserId|yyyy-MM-dd -> latest checkup of that day)
                var checksDict = new Dictionary<string, PeriodicHealthCheckupResponseDto>();
                // Keys are "UserId|yyyy-MM-dd". When a user has several checkups on the same day,
                // only the one with the latest CreatedOn is kept, and checkups without a date are
                // ignored. A later entry with the same user and day replaces the earlier one.
                foreach (var e in context.UserEntries)
                {
                    if (e?.Checkups == null) continue;
                    foreach (var c in e.Checkups
                        .Where(c => c.CheckupDate.HasValue)
                        .GroupBy(c => c.CheckupDate.Value.Date)
                        .Select(g => g.OrderByDescending(c => c.CreatedOn).First()))
                    {
                        var key = $"{c.UserId}|{c.CheckupDate.Value.Date:yyyy-MM-dd}";
                        checksDict[key] = c;
                    }
                }

                // Every distinct date found in any user's checkups becomes a column on every
                // sheet, in ascending order. A user with no checkup on a date gets the placeholder
                // in that column.
                var orderedDates = checksDict.Values.Select(c => c.CheckupDate.Value.Date).Distinct().OrderBy(d => d).ToList();
                // Entries without UserDetails are dropped from the rows. Users are sorted by name,
                // with a null name sorting as empty.
                var sortedEntries = context.UserEntries.Where(e => e != null && e.UserDetails != null).OrderBy(e => e.UserDetails.Name ?? "").ToList();
                // Takes the first non-blank checkup type name across all entries, in entry order,
                // and shows it on every sheet; if none has one, the placeholder is used.
                var healthCheckupTypeName = context.UserEntries
                    .Where(e => e?.Checkups != null)
                    .SelectMany(e => e.Checkups)
                    .Where(c => !string.IsNullOrWhiteSpace(c.HealthCheckupTypeName))
                    .Select(c => c.HealthCheckupTypeName)
                    .FirstOrDefault() ?? EmptyCellValue;

                foreach (var param in parameters)
                {
                    // Parameters without a name get no sheet.
                    if (string.IsNullOrWhiteSpace(param.Name)) continue;

                    // Excel limits sheet names to 31 characters. A longer name is cut, and a clash
                    // with an existing sheet adds "_1", "_2" and so on. A 31-character name that
                    // clashes becomes its first 29 characters plus "_1".
                    var sheetName = param.Name.Length > 31 ? param.Name.Substring(0, 31) : param.Name;
                    var finalName = sheetName;
                    var counter = 1;
                    while (package.Workbook.Worksheets[finalName] != null)
                    {
                        var suffix = $"_{counter}";
                        finalName = sheetName.Length + suffix.Length > 31 ? sheetName.Substring(0, 31 - suffix.Length) + suffix : sheetName + suffix;
                        counter++;
                    }

                    var ws = package.Workbook.Worksheets.Add(finalName);
                    // Rows 1–3 hold the unit, normal range and checkup type, row 4 stays blank,
                    // the column header is on row 5 and user rows start on row 6.
                    ws.Cells[1, 1].Value = "Units:";
                    ws.Cells[1, 1].Style.Font.Bold = true;
                    ws.Cells[1, 2].Value = string.IsNullOrWhiteSpace(param.Unit) ? EmptyCellValue : param.Unit;

                    ws.Cells[2, 1].Value = "Normal Range:";
                    ws.Cells[2, 1].Style.Font.Bold = true;
                    ws.Cells[2, 2].Value = string.IsNullOrWhiteSpace(param.NormalRange) ? EmptyCellValue : param.NormalRange;
                    ws.Cells[2, 2].Style.WrapText = true;

                    ws.Cells[3, 1].Value = "Periodic Medical Checkup Type:";
                    ws.Cells[3, 1].Style.Font.Bold = true;
                    ws.Cells[3, 2].Value = healthCheckupTypeName;

                    var headerRow = 5;
                    // Name, Department and Process take columns 1–3, and dates start at column 4.
                    // With 2 dates the header is shaded through column 5, and with none through
                    // column 3.
                    var lastCol = Math.Max(3, 3 + orderedDates.Count);

                    ws.Cells[headerRow, 1].Value = "Name";
                    ws.Cells[headerRow, 2].Value = "Department";
                    ws.Cells[headerRow, 3].Value = "Process";

                    var curCol = 4;
                    foreach (var d in orderedDates)
                    {
                        ws.Cells[headerRow, curCol].Value = d.ToString(CheckupDateFormat, CultureInfo.InvariantCulture);
                        curCol++;
                    }

                    var headerRange = ws.Cells[headerRow, 1, headerRow, lastCol];
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    headerRange.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(189, 215, 238));

                    var curRow = headerRow + 1;
                    foreach (var entry in sortedEntries)
                    {
                        // Falls back to the first checkup's UserName only when the detail name is
                        // null, and to the placeholder when there are no checkups either.
                        var name = entry.UserDetails.Name ?? (entry.Checkups != null && entry.Checkups.Any() ? entry.Checkups.First().UserName : "-");
                        // Department and Process come from the user's checkup with the latest
                        // CheckupDate overall, not from the checkup shown in each date column.
                        var latestCheck = entry.Checkups != null ? entry.Checkups.Where(c => c.CheckupDate.HasValue).OrderByDescending(c => c.CheckupDate.Value).FirstOrDefault() : null;

                        ws.Cells[curRow, 1].Value = name;
                        ws.Cells[curRow, 2].Value = string.IsNullOrWhiteSpace(latestCheck?.DepartmentName) ? EmptyCellValue : latestCheck?.DepartmentName;
                        ws.Cells[curRow, 3].Value = string.IsNullOrWhiteSpace(latestCheck?.ProcessName) ? EmptyCellValue : latestCheck?.ProcessName;

                        curCol = 4;
                        foreach (var d in orderedDates)
                        {
                            // Looks up the same user-and-day key that was built above. The date
                            // columns always match orderedDates, so every user row has the same
                            // number of cells.
                            var key = $"{entry.UserDetails.UserId}|{d:yyyy-MM-dd}";
                            if (checksDict.TryGetValue(key, out var check))
                            {
                                WriteCheckupValueCell(ws, curRow, curCol, check.CheckupData, param);
                            }
                            else
                            {
                                ws.Cells[curRow, curCol].Value = EmptyCellValue;
                            }
                            curCol++;
                        }

                        curRow++;
                    }

                    // Column B is autofit and then capped at 40 so long department or unit text
                    // does not widen it further; the normal range cell in B2 wraps instead.
                    if (ws.Dimension != null)
                    {
                        ws.Cells[ws.Dimension.Address].AutoFitColumns();
                        if (ws.Column(2).Width > 40) ws.Column(2).Width = 40;
                    }
                }

                return package.GetAsByteArray();
            }
        }
    }
}

/*
 * Builds a CSV export of permit-to-work records and publishes it. ExportPermitToWorkAsync looks up
 * the organisation's time zone and export preference, picks a unique path under the configured
 * exports folder, and calls WritePermitToWorkCsvAsync to write the file. It then uploads that file
 * and returns the relative path. The writer either emits a fixed set of thirty columns row by row,
 * or writes whatever columns ConvertPermitToWorkToDataTableWithCustomColumns produces. Both paths
 * pass every header and cell through EscapeCsvValue. ConvertPermitToWorkToDataTable builds the
 * same thirty columns, with the same date, time and attachment formatting, as a DataTable instead
 * of text.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Text;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        /// <summary>
        /// Exports Permit To Work (PTW) master data to a CSV file, uploads it to S3 and returns the relative file path.
        /// </summary>
        /// <param name="permitList">The list of permit to work records to export.</param>
        /// <param name="customColumns">List of custom column names to include in the export when not all columns are exported.</param>
        /// <param name="orgId">Organisation Id used to resolve timezone and column preferences.</param>
        /// <param name="customDesignationColumnNames">Mapping from PTW status to custom designation column names.</param>
        /// <returns>The relative path to the generated CSV file.</returns>
        private async Task<string> ExportPermitToWorkAsync(List<PermitToWorkDBO> permitList, List<string> customColumns, int orgId, Dictionary<WorkPermitStatus, string> customDesignationColumnNames)
        {
            // The organisation's time zone is resolved once here and reused for the file name
            // stamp and, through WritePermitToWorkCsvAsync, for every date and time cell.
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            string orgTimeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

            OrganisationPreferences orgPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
            // The module id for "Permit to work" is combined with the organisation preferences to
            // decide which of the two column layouts WritePermitToWorkCsvAsync writes.
            int ptwModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Permit to work");
            bool exportAllColumns = Utils.GetExportAllColumnsByDefaultFlag(orgPreferences, ptwModuleId);

            // Current UTC time converted to the organisation's zone; it only feeds the file name,
            // not any cell value.
            DateTime localDateTime = TimeConverter.LocalTime(DateTime.UtcNow, orgTimeZone);

            string ptwExportsFolder = ConfigurationManager.AppSettings["PTW_EXPORTS_FOLDER"];
            string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
            // The file name is stamped with the organisation's local time in the configured
            // format; each export is placed in its own subfolder so exports with the same name
            // do not share a path.
            string fileName = $"{"TELMEVO_PTW_"}{localDateTime.ToString(dateFormat)}{".csv"}";

            // The GUID is formatted with "N", giving 32 hex digits without hyphens, so the
            // subfolder name has no separators that need handling in paths or upload keys.
            string relativePath = Path.Combine(ptwExportsFolder, Guid.NewGuid().ToString("N"), fileName);
            // HttpContext.Current is read here, before the ConfigureAwait(false) awaits below. The
            // earlier await at the preferences lookup resumes on the request context, so the
            // context is still available at this point, but it may not be after a continuation
            // that has left that context.
            string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));

            // The file is fully written and its writer disposed before this await completes, so
            // the upload below always sees the finished file.
            await WritePermitToWorkCsvAsync(permitList, customColumns, exportAllColumns, orgId, customDesignationColumnNames, filePath, orgTimeZone).ConfigureAwait(false);

            // The same relative path is handed to the upload helper and returned to the caller, so
            // the returned value identifies the uploaded copy as well as the local one.
            await AttachmentsHelper.UploadFileToS3Async(filePath, relativePath).ConfigureAwait(false);

            return relativePath;
        }

        /// <summary>
        /// Writes the CSV to filePath, creating its folder if needed. exportAllColumns picks
        /// between the fixed thirty-column layout and the DataTable built from customColumns.
        /// timeZoneByOrgId is the zone used for every date and time cell.
        /// </summary>
        private async Task WritePermitToWorkCsvAsync(List<PermitToWorkDBO> permitList, List<string> customColumns, bool exportAllColumns, int orgId, Dictionary<WorkPermitStatus, string> customDesignationColumnNames, string filePath, string timeZoneByOrgId)
        {
            // Creating the folder first is required because the GUID subfolder chosen by the
            // caller never exists yet, and StreamWriter does not create missing directories.
            string directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // append is false, so an existing file at this path is overwritten. Encoding.UTF8
            // makes StreamWriter write a byte-order mark first, which lets spreadsheet programs
            // detect UTF-8 for non-ASCII names.
            using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                if (exportAllColumns)
                {
                    // The header order must match the order of row.Add calls below, one cell per
                    // header, thirty in all. The dictionary indexer throws KeyNotFoundException if
                    // any of Requested, Issued, Approved or Reviewed is missing from
                    // customDesignationColumnNames.
                    List<string> headerList = new List<string>
                    {
                        "PTW UID", "Site Name", "Department Name", "Type of Permit", "Company Name",
                        "Work Location", "Scope of Work", "No of Workers", "Start Date", "End Date",
                        "Start Time", "End Time",
                        $"{customDesignationColumnNames[WorkPermitStatus.Requested]} By", $"{customDesignationColumnNames[WorkPermitStatus.Requested]} On",
                        $"{customDesignationColumnNames[WorkPermitStatus.Issued]} By", $"{customDesignationColumnNames[WorkPermitStatus.Issued]} On",
                        $"{customDesignationColumnNames[WorkPermitStatus.Approved]} By", $"{customDesignationColumnNames[WorkPermitStatus.Approved]} On",
                        $"{customDesignationColumnNames[WorkPermitStatus.Reviewed]} By", $"{customDesignationColumnNames[WorkPermitStatus.Reviewed]} On",
                        "Current Status", "Next Status", "Pending With", "Permit Mode", "Comments",
                        "History Attachments", "Image", "Audio", "Video", "File"
                    };

                    await writer.WriteLineAsync(string.Join(",", headerList.Select(EscapeCsvValue)));

                    // An empty or missing setting leaves attachment values unprefixed rather than
                    // adding text in front of them.
                    string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                    foreach (PermitToWorkDBO permitToWork in permitList)
                    {
                        List<string> row = new List<string>();
                        row.Add(permitToWork.PermitToWorkUId ?? string.Empty);
                        row.Add(permitToWork.SiteName ?? string.Empty);
                        row.Add(permitToWork.DepartmentName ?? string.Empty);
                        // Several job types share one cell, joined by ", "; that comma later
                        // forces EscapeCsvValue to quote the cell.
                        row.Add(permitToWork.JobTypeNames != null && permitToWork.JobTypeNames.Any() ? string.Join(", ", permitToWork.JobTypeNames) : string.Empty);
                        row.Add(permitToWork.CompanyName ?? string.Empty);
                        row.Add(permitToWork.WorkLocation ?? string.Empty);
                        row.Add(permitToWork.ScopeOfWork ?? string.Empty);
                        // A null worker count becomes an empty cell rather than a zero.
                        row.Add(permitToWork.NoOfWorkers?.ToString() ?? string.Empty);

                        // The stored value is marked as UTC, converted to the organisation's zone,
                        // and only then cut to .Date, so the day shown is the local day and not
                        // the UTC day.
                        row.Add(permitToWork.PermitToWorkStartDate.HasValue ? Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork.PermitToWorkStartDate.Value, DateTimeKind.Utc), timeZoneByOrgId).Date, "dd-MMM-yyyy") : string.Empty);
                        row.Add(permitToWork.PermitToWorkEndDate.HasValue ? Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork.PermitToWorkEndDate.Value, DateTimeKind.Utc), timeZoneByOrgId).Date, "dd-MMM-yyyy") : string.Empty);
                        // The start time is a time of day only, so it is attached to today's UTC
                        // date before conversion; any daylight-saving offset applied is today's,
                        // not that of the permit's dates. "hh:mm tt" is a 12-hour clock, so 14:30
                        // prints as "02:30 PM".
                        row.Add(permitToWork.PtwStartTime.HasValue ? TimeConverter.LocalTime(DateTime.SpecifyKind(DateTime.UtcNow.Date + permitToWork.PtwStartTime.Value, DateTimeKind.Utc), timeZoneByOrgId).ToString("hh:mm tt") : string.Empty);
                        row.Add(permitToWork.PtwEndTime.HasValue ? TimeConverter.LocalTime(DateTime.SpecifyKind(DateTime.UtcNow.Date + permitToWork.PtwEndTime.Value, DateTimeKind.Utc), timeZoneByOrgId).ToString("hh:mm tt") : string.Empty);

                        row.Add(permitToWork.RequestedByName ?? string.Empty);
                        // The timestamp is wrapped as ="..." so spreadsheets show it as literal
                        // text instead of re-parsing it as a date. EscapeCsvValue recognises this
                        // exact shape through IsTextLiteralFormula and does not prefix it with an
                        // apostrophe.
                        row.Add(permitToWork.RequestedOn.HasValue ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork.RequestedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), "dd-MMM-yyyy hh:mm tt")}\"" : string.Empty);
                        row.Add(permitToWork.IssuedByName ?? string.Empty);
                        row.Add(permitToWork.IssuedOn.HasValue ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork.IssuedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), "dd-MMM-yyyy hh:mm tt")}\"" : string.Empty);
                        row.Add(permitToWork.ApprovedByName ?? string.Empty);
                        row.Add(permitToWork.ApprovedOn.HasValue ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork.ApprovedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), "dd-MMM-yyyy hh:mm tt")}\"" : string.Empty);
                        row.Add(permitToWork.ReviewedByName ?? string.Empty);
                        row.Add(permitToWork.ReviewedOn.HasValue ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork.ReviewedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), "dd-MMM-yyyy hh:mm tt")}\"" : string.Empty);

                        // Falls back to the enum's name when no custom status name is set.
                        row.Add(permitToWork.PtwStatusCustomName ?? permitToWork.PermitToWorkStatus.ToString());
                        row.Add(permitToWork.NextExpectedStatus ?? string.Empty);
                        row.Add(permitToWork.PendingWith ?? string.Empty);
                        // Only IsOnline equal to 1 reads as Online; every other value is reported
                        // as Manual.
                        row.Add(permitToWork.IsOnline == 1 ? "Online" : "Manual");
                        row.Add(permitToWork.Comments ?? string.Empty);
                        row.Add(permitToWork.HistoryAttachments ?? string.Empty);

                        // Each media column collects all URLs of its type for one permit,
                        // separated by "\n". The newline makes EscapeCsvValue quote the cell, so
                        // several URLs stay inside a single cell.
                        string imageUrls = string.Empty;
                        string audioUrls = string.Empty;
                        string videoUrls = string.Empty;
                        string fileUrls = string.Empty;

                        if (permitToWork.PtwAttachmentList != null)
                        {
                            for (int i = 0; i < permitToWork.PtwAttachmentList.Count; i++)
                            {
                                FileDetail attachment = permitToWork.PtwAttachmentList[i];
                                string attachmentUrl = string.IsNullOrEmpty(mediaServerUrl) ? attachment.Value : (mediaServerUrl + attachment.Value);

                                // The match is exact and case-sensitive; attachments whose
                                // FileType is none of the four names are left out of the row.
                                switch (attachment.FileType)
                                {
                                    case "Image":
                                        imageUrls = string.IsNullOrEmpty(imageUrls) ? attachmentUrl : (imageUrls + "\n" + attachmentUrl);
                                        break;
                                    case "Audio":
                                        audioUrls = string.IsNullOrEmpty(audioUrls) ? attachmentUrl : (audioUrls + "\n" + attachmentUrl);
                                        break;
                                    case "Video":
                                        videoUrls = string.IsNullOrEmpty(videoUrls) ? attachmentUrl : (videoUrls + "\n" + attachmentUrl);
                                        break;
                                    case "File":
                                        fileUrls = string.IsNullOrEmpty(fileUrls) ? attachmentUrl : (fileUrls + "\n" + attachmentUrl);
                                        break;
                                }
                            }
                        }

                        row.Add(imageUrls);
                        row.Add(audioUrls);
                        row.Add(videoUrls);
                        row.Add(fileUrls);

                        // Each cell is escaped separately before joining, so commas inside values
                        // never split a cell.
                        await writer.WriteLineAsync(string.Join(",", row.Select(EscapeCsvValue)));
                    }

                    // Returning here skips the custom-column path; the using block still disposes
                    // the writer and flushes the file.
                    return;
                }

                // In this layout the column set and order come entirely from the DataTable, so the
                // header line and the cells are both read from it.
                DataTable dt = ConvertPermitToWorkToDataTableWithCustomColumns(permitList, customColumns, orgId, customDesignationColumnNames);
                List<string> headers = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

                await writer.WriteLineAsync(string.Join(",", headers.Select(EscapeCsvValue)));

                foreach (DataRow row in dt.Rows)
                {
                    // Cells are looked up by header name so values line up with the header line. A
                    // DBNull cell converts to an empty string through ToString.
                    List<string> values = headers.Select(h => EscapeCsvValue(row[h]?.ToString() ?? string.Empty)).ToList();
                    await writer.WriteLineAsync(string.Join(",", values));
                }
            }
        }

        /// <summary>
        /// Turns one value into a CSV cell. Null or empty gives an empty cell. A value starting
        /// with a formula character gets an apostrophe prefix unless it is a plain ="..." text
        /// literal. Then any value containing a comma, quote, CR or LF is quoted with inner quotes
        /// doubled. For example, =SUM(A1) becomes '=SUM(A1), and ="x" stays as is but is then
        /// quoted as "=""x""".
        /// </summary>
        private string EscapeCsvValue(string value)
        {
            // Checking for empty first also guards the value[0] read below.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Leading =, +, -, @, tab or carriage return would start a formula in a spreadsheet.
            // The apostrophe makes the cell read as text, while the ="..." wrapper built for
            // timestamps is let through unchanged.
            if ("=+-@\t\r".IndexOf(value[0]) >= 0 && !IsTextLiteralFormula(value))
            {
                value = "'" + value;
            }

            // Quoting follows the usual CSV rule: the whole cell is wrapped in quotes and each
            // inner quote is doubled, so a value like a"b becomes "a""b".
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\r") || value.Contains("\n"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }

        /// <summary>
        /// Accepts only the form =" followed by text with no quote, then a closing quote. This is
        /// the exact shape the export builds for timestamps.
        /// </summary>
        private static bool IsTextLiteralFormula(string value)
        {
            // IndexOf from position 2 finds the first quote after the opening =", and requiring it
            // to be the last character rules out embedded quotes. ="x" passes (first quote after
            // index 2 is at index 3, the end), but ="a"b" fails because a quote appears at index 3
            // while the string ends at index 5.
            return value.Length >= 3
                && value.StartsWith("=\"", StringComparison.Ordinal)
                && value.EndsWith("\"", StringComparison.Ordinal)
                && value.IndexOf('"', 2) == value.Length - 1;
        }

        /// <summary>
        /// Converts a list of PermitToWork to a DataTable
        /// </summary>
        /// <param name="permitToWork">List of PermitToWork items to be converted</param>
        /// <param name="orgId">The org id</param>
        /// <returns>Returns the PermitToWork list to DataTable</returns>
        public DataTable ConvertPermitToWorkToDataTable(List<PermitToWorkDBO> permitToWork, int orgId, Dictionary<WorkPermitStatus, string> customDesignationColumnNames)
        {
            OrganisationRepo repo = new OrganisationRepo(_conn);
            // Columns are added by name only, so every column uses the DataTable default string
            // type. The order matches the fixed CSV header in WritePermitToWorkCsvAsync.
            DataTable table = new DataTable();

            table.Columns.Add("PTW UID");
            table.Columns.Add("Site Name");
            table.Columns.Add("Department Name");
            table.Columns.Add("Type of Permit");
            table.Columns.Add("Company Name");
            table.Columns.Add("Work Location");
            table.Columns.Add("Scope of Work");
            table.Columns.Add("No of Workers");
            table.Columns.Add("Start Date");
            table.Columns.Add("End Date");
            table.Columns.Add("Start Time");
            table.Columns.Add("End Time");
            // Headers for the four workflow stages come from customDesignationColumnNames. A
            // missing key throws KeyNotFoundException, and two stages mapped to the same name
            // produce a repeated column name, which Columns.Add rejects with
            // DuplicateNameException.
            table.Columns.Add($"{customDesignationColumnNames[WorkPermitStatus.Requested]} By");
            table.Columns.Add($"{customDesignationColumnNames[WorkPermitStatus.Requested]} On");
            table.Columns.Add($"{customDesignationColumnNames[WorkPermitStatus.Issued]} By");
            table.Columns.Add($"{customDesignationColumnNames[WorkPermitStatus.Issued]} On");
            table.Columns.Add($"{customDesignationColumnNames[WorkPermitStatus.Approved]} By");
            table.Columns.Add($"{customDesignationColumnNames[WorkPermitStatus.Approved]} On");
            table.Columns.Add($"{customDesignationColumnNames[WorkPermitStatus.Reviewed]} By");
            table.Columns.Add($"{customDesignationColumnNames[WorkPermitStatus.Reviewed]} On");
            table.Columns.Add("Current Status");
            table.Columns.Add("Next Status");
            table.Columns.Add("Pending With");
            table.Columns.Add("Permit Mode");
            table.Columns.Add("Comments");
            table.Columns.Add("History Attachments");
            table.Columns.Add("Image");
            table.Columns.Add("Audio");
            table.Columns.Add("Video");
            table.Columns.Add("File");

            // Fetched once before the loop and shared by every row's date and time conversions.
            string timeZoneByOrgId = repo.GetTimeZoneByOrgId(orgId);

            DataRow row = null;

            for (int p = 0; p < permitToWork.Count; p++)
            {
                row = table.NewRow();

                row["PTW UID"] = permitToWork[p].PermitToWorkUId;
                row["Site Name"] = permitToWork[p].SiteName;
                row["Department Name"] = permitToWork[p].DepartmentName ?? string.Empty;
                // Unlike the CSV path, absent values here are assigned null instead of an empty
                // string, except for department name.
                row["Type of Permit"] = permitToWork[p].JobTypeNames != null && permitToWork[p].JobTypeNames.Any() ? string.Join(", ", permitToWork[p].JobTypeNames) : null;
                row["Company Name"] = permitToWork[p].CompanyName;
                row["Work Location"] = permitToWork[p].WorkLocation;
                row["Scope of Work"] = permitToWork[p].ScopeOfWork;
                row["No of Workers"] = permitToWork[p].NoOfWorkers;
                row["Comments"] = permitToWork[p].Comments;
                row["History Attachments"] = permitToWork[p].HistoryAttachments;

                // Same conversion as the CSV writer: marked UTC, converted to the organisation's
                // zone, then truncated to the local date and shown as dd-MMM-yyyy.
                row["Start Date"] = permitToWork[p].PermitToWorkStartDate.HasValue ? Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork[p].PermitToWorkStartDate.Value, DateTimeKind.Utc), timeZoneByOrgId).Date, "dd-MMM-yyyy") : null;
                row["End Date"] = permitToWork[p].PermitToWorkEndDate.HasValue ? Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork[p].PermitToWorkEndDate.Value, DateTimeKind.Utc), timeZoneByOrgId).Date, "dd-MMM-yyyy") : null;
                // The time of day is placed on today's UTC date before conversion, so the offset
                // used is the one in effect today. It prints in 12-hour form such as "08:15 AM".
                row["Start Time"] = permitToWork[p].PtwStartTime.HasValue ? TimeConverter.LocalTime(DateTime.SpecifyKind(DateTime.UtcNow.Date + permitToWork[p].PtwStartTime.Value, DateTimeKind.Utc), timeZoneByOrgId).ToString("hh:mm tt") : null;
                row["End Time"] = permitToWork[p].PtwEndTime.HasValue ? TimeConverter.LocalTime(DateTime.SpecifyKind(DateTime.UtcNow.Date + permitToWork[p].PtwEndTime.Value, DateTimeKind.Utc), timeZoneByOrgId).ToString("hh:mm tt") : null;

                row[$"{customDesignationColumnNames[WorkPermitStatus.Requested]} By"] = permitToWork[p].RequestedByName;
                // The ="..." wrapper keeps spreadsheets from reinterpreting the timestamp text,
                // matching the CSV writer's format for the same column.
                row[$"{customDesignationColumnNames[WorkPermitStatus.Requested]} On"] = permitToWork[p].RequestedOn.HasValue ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork[p].RequestedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), "dd-MMM-yyyy hh:mm tt")}\"" : null;
                row[$"{customDesignationColumnNames[WorkPermitStatus.Issued]} By"] = permitToWork[p].IssuedByName;
                row[$"{customDesignationColumnNames[WorkPermitStatus.Issued]} On"] = permitToWork[p].IssuedOn.HasValue ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork[p].IssuedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), "dd-MMM-yyyy hh:mm tt")}\"" : null;
                row[$"{customDesignationColumnNames[WorkPermitStatus.Approved]} By"] = permitToWork[p].ApprovedByName;
                row[$"{customDesignationColumnNames[WorkPermitStatus.Approved]} On"] = permitToWork[p].ApprovedOn.HasValue ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork[p].ApprovedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), "dd-MMM-yyyy hh:mm tt")}\"" : null;
                row[$"{customDesignationColumnNames[WorkPermitStatus.Reviewed]} By"] = permitToWork[p].ReviewedByName;
                row[$"{customDesignationColumnNames[WorkPermitStatus.Reviewed]} On"] = permitToWork[p].ReviewedOn.HasValue ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(permitToWork[p].ReviewedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), "dd-MMM-yyyy hh:mm tt")}\"" : null;

                // A custom status name takes precedence; otherwise the enum member's name is
                // written.
                row["Current Status"] = permitToWork[p].PtwStatusCustomName ?? permitToWork[p].PermitToWorkStatus.ToString();
                row["Next Status"] = permitToWork[p].NextExpectedStatus;
                row["Pending With"] = permitToWork[p].PendingWith;
                row["Permit Mode"] = permitToWork[p].IsOnline == 1 ? "Online" : "Manual";

                List<FileDetail> ptwAttachmentList = permitToWork[p].PtwAttachmentList;
                string imageUrls = "";
                string audioUrls = "";
                string videoUrls = "";
                string fileUrls = "";
                // Read per permit; if the setting is null, string interpolation turns it into an
                // empty prefix, giving the same URLs as the CSV writer.
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                if (ptwAttachmentList != null)
                {
                    for (int f = 0; f < ptwAttachmentList.Count; f++)
                    {
                        string attachmentUrl = $"{mediaServerUrl}{ptwAttachmentList[f].Value}";
                        // Exact, case-sensitive matching; other file types are dropped. Each media
                        // cell joins its URLs with "\n", adding the separator only when the cell
                        // is already non-empty, so there is no leading newline.
                        switch (ptwAttachmentList[f].FileType)
                        {
                            case "Image":
                                if (imageUrls.Length > 0)
                                {
                                    imageUrls += "\n";
                                }
                                imageUrls += attachmentUrl;
                                break;
                            case "Audio":
                                if (audioUrls.Length > 0)
                                {
                                    audioUrls += "\n";
                                }
                                audioUrls += attachmentUrl;
                                break;
                            case "Video":
                                if (videoUrls.Length > 0)
                                {
                                    videoUrls += "\n";
                                }
                                videoUrls += attachmentUrl;
                                break;
                            case "File":
                                if (fileUrls.Length > 0)
                                {
                                    fileUrls += "\n";
                                }
                                fileUrls += attachmentUrl;
                                break;
                        }
                    }
                }

                row["Image"] = imageUrls;
                row["Audio"] = audioUrls;
                row["Video"] = videoUrls;
                row["File"] = fileUrls;

                // The row joins the table only after every column is set; an empty permit list
                // yields a table with the thirty columns and no rows.
                table.Rows.Add(row);
            }

            return table;
        }

    }
}

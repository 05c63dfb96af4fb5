using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// The safety alert list as an Excel file in the exports folder (under the site root), one row per alert, on a
    /// sheet named after the module; used when the report service does not render the list.
    /// </summary>
    public class SafetyAlertsListExcelFileHelper
    {
        private readonly string _exportsFolder;
        private readonly string _moduleDisplayName;

        public SafetyAlertsListExcelFileHelper(string exportsFolder, string moduleDisplayName)
        {
            _exportsFolder = exportsFolder;
            _moduleDisplayName = string.IsNullOrWhiteSpace(moduleDisplayName) ? "Safety Alerts" : moduleDisplayName;
        }

        /// <summary>Writes the rows to {exports folder}/{fileName}.xls and returns that path relative to the site root.</summary>
        public string GenerateSafetyAlertsListExcel(List<SafetyAlertExportRow> rows, string fileName)
        {
            var table = new DataTable(_moduleDisplayName);
            foreach (var header in new[] { "Reference No", "Created On", "Alert Date", "Site", "Category", "Description",
                                           "Reported By", "Assigned To", "Status", "Due Date", "Pending With" })
            {
                table.Columns.Add(header);
            }

            foreach (var row in rows ?? new List<SafetyAlertExportRow>())
            {
                table.Rows.Add(row.Uid, Format(row.CreatedOn), row.AlertTimestampDisplay ?? Format(row.AlertTimestamp), row.LocationName,
                    row.CategoryName, row.Description, row.ReportedByName, row.AssignedToName, row.AlertState,
                    row.DueDateDisplay ?? Format(row.DueDate), row.PendingWith);
            }

            var relativePath = Path.Combine(_exportsFolder, fileName + ".xls");
            var fullPath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            var sheetName = _moduleDisplayName.Length > 31 ? _moduleDisplayName.Substring(0, 31) : _moduleDisplayName;
            ExcelHelper.WriteDataToFile(table, fullPath, sheetName);
            return relativePath;
        }

        private static string Format(DateTime value)
        {
            return value == default(DateTime) ? string.Empty : value.ToString("dd-MMM-yyyy hh:mm tt");
        }
    }
}

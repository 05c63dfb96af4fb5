/*
 * Turns KPI query results into DataTables for spreadsheet export. One kind of table is a
 * plant-site pivot, with one column per site, one row per indicator and an optional star-rated
 * summary row. The other is an employee table, with one row per user, whose columns follow the
 * client's checked headers or fall back to a full default layout. ExportEmployeeKPISummary runs
 * the employee path from start to end. It fetches the organisation and the rating rows, builds a
 * user-to-locations map and picks the table builder from organisation preferences. It then writes
 * the workbook to a server path and uploads it, returning the virtual path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;

namespace IncidentReporter.API.BLL
{
    public partial class EmployeeKpiBLL : BaseBLL
    {
        public DataTable ConvertPlantKpiToDataTable(List<PlantKpiFlatDTO> kpis, int orgId)
        {
            // Columns are added by name only, so each one has the DataTable default string type,
            // and every value written into a cell is stored as text.
            DataTable pivotTable = new DataTable();
            pivotTable.Columns.Add("S.No");
            pivotTable.Columns.Add("Indicators");

            // Site names become column headers. Distinct is needed here because adding the same
            // column name twice throws.
            var siteNames = kpis.Select(k => k.SiteName).Distinct().ToList();

            foreach (var site in siteNames)
            {
                pivotTable.Columns.Add(site);
            }
            // A null AchievedRating counts as zero, so it pulls the site average down rather than
            // being skipped.
            var siteSummaries = kpis
                    .GroupBy(k => k.SiteName)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Average(x => x.AchievedRating ?? 0) // average rating for the site
                    );
            // The summary row is added before any indicator row, so it is always the first row of
            // the table and has no serial number.
            DataRow summaryRow = pivotTable.NewRow();
            summaryRow["S.No"] = "";
            summaryRow["Indicators"] = "Summary";

            foreach (var site in siteNames)
            {
                double avgRating = 0;
                if (siteSummaries.ContainsKey(site))
                {
                    avgRating = (double)siteSummaries[site];
                }

                summaryRow[site] = GetRatingDisplay(avgRating);
            }

            pivotTable.Rows.Add(summaryRow);
            // Each distinct description becomes one row. Serial numbers start at 1 after the
            // summary row.
            var indicators = kpis.Select(k => k.Description).Distinct().ToList();
            int serialNo = 1;
            foreach (var indicator in indicators)
            {
                DataRow row = pivotTable.NewRow();
                row["S.No"] = serialNo++;   // increment serial number
                row["Indicators"] = indicator;
                foreach (var site in siteNames)
                {
                    // Cells are matched by site name and description, and the first matching row
                    // wins. A missing pair, or a null rating, is written as "0".
                    var match = kpis.FirstOrDefault(k => k.SiteName == site && k.Description == indicator);
                    row[site] = match?.AchievedRating.HasValue == true ? match.AchievedRating.ToString() : "0";
                }

                pivotTable.Rows.Add(row);
            }

            return pivotTable;
        }
        /// <summary>
        /// Produces text such as "★★★⯨☆ (3.60)" for a rating of 3.6: the star string followed by
        /// the value rounded to two decimals.
        /// </summary>
        private string GetRatingDisplay(double rating)
        {
            double truncated = Math.Round(rating, 2);

            string stars = GetStarStringWithHalf(rating);
            return $"{stars} ({truncated.ToString("0.00")})";
        }
        /// <summary>
        /// Thresholds for the fraction: below 0.25 it is dropped, 0.25 up to 0.75 gives a half
        /// star, and 0.75 or more rounds up. For example, 3.6 gives 3 full, 1 half and 1 empty,
        /// while 3.8 gives 4 full and 1 empty. Above 5, emptyStars goes negative and no empty stars
        /// are appended.
        /// </summary>
        private string GetStarStringWithHalf(double rating)
        {
            int fullStars = (int)Math.Floor(rating);
            double decimalPart = rating - fullStars;

            bool hasHalf = decimalPart >= 0.25 && decimalPart < 0.75;

            if (decimalPart >= 0.75)
            {
                fullStars += 1;
                hasHalf = false;
            }

            int emptyStars = 5 - fullStars - (hasHalf ? 1 : 0);

            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < fullStars; i++) sb.Append("★");
            if (hasHalf) sb.Append("⯨");
            for (int i = 0; i < emptyStars; i++) sb.Append("☆");

            return sb.ToString();
        }

        /// <summary>
        /// Unlike the full pivot, this has no summary row. When SiteIds is null or empty, the
        /// result has only the S.No and Indicators columns and no rows.
        /// </summary>
        public DataTable ConvertPlantKpiToDataTableWithCustomColumns(List<PlantKpiFlatDTO> kpis, ExportPlantSiteReport exportFilter)
        {
            DataTable pivotTable = new DataTable();
            pivotTable.Columns.Add("S.No");
            pivotTable.Columns.Add("Indicators");
            if (exportFilter.SiteIds != null && exportFilter.SiteIds.Any())
            {
                // SiteIds limits only which site columns appear. Indicators below are still taken
                // from every row in kpis.
                var siteNames = kpis.Where(k => exportFilter.SiteIds.Contains(k.SiteId)).Select(k => k.SiteName).Distinct().ToList();

                foreach (var site in siteNames)
                {
                    pivotTable.Columns.Add(site);
                }
                var indicators = kpis.Select(k => k.Description).Distinct().ToList();
                int serialNo = 1;
                foreach (var indicator in indicators)
                {
                    DataRow row = pivotTable.NewRow();
                    row["S.No"] = serialNo++;   // increment serial number
                    row["Indicators"] = indicator;
                    foreach (var site in siteNames)
                    {
                        // As in the full pivot, cells are found by site name and description, not
                        // by site id.
                        var match = kpis.FirstOrDefault(k => k.SiteName == site && k.Description == indicator);
                        row[site] = match?.AchievedRating.HasValue == true ? match.AchievedRating.ToString() : "0";
                    }

                    pivotTable.Rows.Add(row);
                }
            }
            return pivotTable;
        }
        /// <summary>
        /// Retrieves the employee KPI summary report for the specified organization and exports it to an Excel file.
        /// </summary>
        /// <remarks>
        /// The method returns an error with HTTP 404 if no organization or KPI data
        /// is found for the specified criteria. Export failures are logged and result in an error response. This method constructs the appropriate repositories and
        /// obtains organization-specific preferences to determine export column selection.
        /// </remarks>
        /// <param name="orgId">The identifier of the organization for which to retrieve the KPI summary. Must correspond to an existing organization.</param>
        /// <param name="exportFilter">An object specifying filter criteria for the KPI summary export, including selected sites and users.</param>
        /// <returns>A BaseResponse object containing the result of the export operation. If successful, the response includes the file path of the exported Excel
        /// file. If the organization or KPI data is not found, or if an error occurs, the response contains an error message and appropriate HTTP status code.</returns>
        public async Task<BaseResponse> ExportEmployeeKPISummary(int orgId, ExportEmployeeKpiRatingFilter exportFilter)
        {
            BaseResponse baseResponse = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var orgData = await organisationRepo.GetOrgById(orgId);
                if (orgData == null)
                {
                    baseResponse.Message = "No Organisation found for given orgId";
                    baseResponse.HttpStatusCode = 404;
                    return baseResponse;
                }
                // An empty site selection is replaced by the sites the current user can access.
                // The filter object itself is changed, so the report query and the location lookup
                // below both see those sites.
                if (exportFilter.SiteId == null || !exportFilter.SiteId.Any())
                {
                    var _incidentRepo = new IncidentsRepo(_conn);
                    exportFilter.SiteId = _incidentRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                var summaryDataList = await _repo.GetEmployeeRatingReport(exportFilter, orgId);

                var rows = summaryDataList;
                if (rows == null)
                {
                    baseResponse.Message = "Emplooye KPI Summary not found";
                    baseResponse.HttpStatusCode = 404;
                    return baseResponse;
                }
                // The user selection is applied in memory, after the report rows have been
                // fetched.
                if (exportFilter.UserId != null && exportFilter.UserId.Any())
                    rows = rows.Where(r => exportFilter.UserId.Contains(r.UserId)).ToList();

                List<int> userIds = rows.Select(r => r.UserId).Distinct().ToList();

                var siteRows = new IncidentsRepo(_conn)
                        .GetUserAccessibleLocations(orgId, userIds, exportFilter.SiteId);

                // Builds a map from each user to a sorted, comma-separated list of unique, trimmed
                // location names. For example, entries "B, A" and "A,C" become "A, B, C".
                var siteMap = siteRows.GroupBy(s => s.UserId)
                    .ToDictionary(
                        g => g.Key,
                        g => string.Join(", ",
                            g.SelectMany(x => (x.LocationNames ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                .Select(x => x.Trim())
                                .Distinct()
                                .OrderBy(x => x)));

                // A null KpiMasterId is passed to the config query as 0.
                var kpiMasterId = exportFilter.KpiMasterId ?? 0;
                var config = _repo.GetUserKpiMasterConfig(orgId, kpiMasterId);
                var orgPrefs = await organisationRepo.GetOrganisationPreferences(orgId);
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("KPI");
                // The organisation preference for the KPI module decides the layout: either all
                // columns, or only the columns the client checked.
                DataTable exportTable = Utils.GetExportAllColumnsByDefaultFlag(orgPrefs, moduleId)
                    ? ConvertKpiToDataTable(rows, config, siteMap)
                    : ConvertKpiToDataTableWithCustomColumns(rows, config, siteMap, exportFilter);


                //Write the file to S3 bucket
                string uploadDirectory = ConfigurationManager.AppSettings["EMPLOYEEKPI_EXPORT_FOLDER"];
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                string timeZore = organisationRepo.GetTimeZoneByOrgId(orgId);
                var now = TimeConverter.LocalTime(DateTime.UtcNow, timeZore);
                // The timestamp is in the organisation's local time zone, formatted with the
                // configured pattern. The same string is the sheet name and, with ".xls" added,
                // the file name.
                var sheetname = $"TELMEVO_EmployeeKPI_{now.ToString(dateFormat)}";
                string fileName = $"{sheetname}" + ".xls";
                var virtualPath = System.IO.Path.Combine(uploadDirectory, $"{fileName}");
                // ✅ Resolve full physical path
                string physicalPath = HttpContext.Current.Server.MapPath("~/" + virtualPath);
                var sheet1 = new KeyValuePair<string, DataTable>(sheetname, exportTable);
                // The dictionary of extra sheets is left empty, so the workbook holds only sheet1.
                var dataTableList = new Dictionary<string, DataTable>();
                ExcelHelper.WriteMultipleSheetsDataToExcel(sheet1, dataTableList, physicalPath);
                AttachmentsHelper.UploadFileToS3(physicalPath, virtualPath);
                // Success is set only after the write and the upload have both returned without
                // throwing.
                baseResponse.Status = ResponseStatus.Success;
                baseResponse.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = virtualPath
                    }
                };


            }
            catch (Exception ex)
            {
                // Any failure, including the write or upload, ends here. The status becomes Error
                // with a generic message, and HttpStatusCode is not set.
                LogError(ex, null, "ExportEmployeeKPISummary");
                baseResponse.Status = ResponseStatus.Error;
                baseResponse.Message = "An unexpected error occurred.";
            }

            return baseResponse;
        }

        public DataTable ConvertKpiToDataTableWithCustomColumns(
    List<EmployeeKpiRatingDTO> rows,
    List<UserKpiConfigDTO> config,
    Dictionary<int, string> siteMap,
    ExportEmployeeKpiRatingFilter exportFilter)
        {
            // Config entries are trimmed to the lookups that actually occur in the rows, so KPIs
            // with no data get no column.
            var presentLookupIds = new HashSet<int>(rows.Select(r => r.LookupId).Distinct());
            config = config.Where(c => presentLookupIds.Contains(c.LookupId)).ToList();
            DataTable exportTable = new DataTable();
            // Client header names are matched case-insensitively and renamed to the fixed column
            // titles used when filling rows.
            var knownHeaderMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "UserName",    "User name" },
        { "Description", "Sites" },
        { "OverallRating","Overall" }
    };

            // checkedHeaders from client like "Reduced Workplace Incidents"
            var lookupNameToHeader = new Dictionary<string, string>();
            // Maps a display header back to its lookup id when rows are filled in. If two configs
            // share a header, the first one wins.
            var headerToLookupId = new Dictionary<string, int>();
            foreach (var ec in config)
            {
                var key = NormalizeKey(ec.Description);      // ec.Description => “Reduced Workplace Incidents”
                string dispname = BuildDisplayHeader(ec);
                if (!lookupNameToHeader.ContainsKey(key)) lookupNameToHeader.Add(key, dispname);
                if (!headerToLookupId.ContainsKey(dispname)) headerToLookupId.Add(dispname, ec.LookupId);
            }

            // Build requested header list in checked order
            var requestedHeaders = new List<string>();

            // Column order follows the order of the client's list. Repeated names are skipped, and
            // names that match neither a base header nor a KPI description are dropped.
            foreach (var cHeader in exportFilter.Column)
            {
                // If it's a known base header (User name/Sites/Overall), map to common name
                string mapped;
                if (knownHeaderMap.TryGetValue(cHeader, out mapped))
                {
                    if (!exportTable.Columns.Contains(mapped)) { exportTable.Columns.Add(mapped); requestedHeaders.Add(mapped); }
                    continue;
                }

                // Else assume it’s a KPI description (lookup name)
                var nk = NormalizeKey(cHeader);
                if (lookupNameToHeader.TryGetValue(nk, out var displayHeader))
                {
                    if (!exportTable.Columns.Contains(displayHeader))
                    {
                        exportTable.Columns.Add(displayHeader);
                        requestedHeaders.Add(displayHeader);
                    }
                }
            }

            // If no columns selected, export all original behavior
            if (requestedHeaders.Count == 0)
            {
                // The fallback is used when nothing the client sent could be matched. Its layout
                // is user name, sites, one column per remaining KPI, then overall.
                exportTable.Columns.Add("User name");
                exportTable.Columns.Add("Sites");
                foreach (var lkp in config)
                {
                    var header = BuildDisplayHeader(lkp);

                    if (!exportTable.Columns.Contains(header))
                        exportTable.Columns.Add(header);
                }
                exportTable.Columns.Add("Overall");

                // requestedHeaders is filled from the columns in table order, so the row loop
                // below writes every column.
                foreach (DataColumn col in exportTable.Columns)
                    requestedHeaders.Add(col.ColumnName);

            }

            // Add rows for each user
            foreach (var g in rows.GroupBy(r => new { r.UserId, r.UserName })
                                  .OrderBy(x => x.Key.UserName ?? string.Empty))
            {
                // If a user has several rows, the highest OverallRating is used.
                var overall = g.Max(x => x.OverallRating);
                // AchievedNumber values are summed per lookup. For example, two rows for lookup 5
                // with 2 and 3 give 5.
                var byLookup = g.GroupBy(x => x.LookupId)
                                .ToDictionary(x => x.Key, x => x.Sum(y => y.AchievedNumber));

                var newRow = exportTable.NewRow();

                foreach (var header in requestedHeaders)
                {
                    // Identify mapping by header name
                    if (header == "User name")
                    {
                        newRow[header] = g.Key.UserName ?? string.Empty;
                    }
                    else if (header == "Sites")
                    {
                        // A user with no entry in siteMap gets an empty Sites cell.
                        newRow[header] = siteMap.ContainsKey(g.Key.UserId) ? siteMap[g.Key.UserId] : string.Empty;
                    }
                    else if (header == "Overall")
                    {
                        newRow[header] = overall;
                    }
                    else
                    {
                        int lookupId;
                        if (headerToLookupId.TryGetValue(header, out lookupId))
                        {
                            // A KPI column for a lookup the user has no rows for is filled with 0.
                            var val = byLookup.ContainsKey(lookupId) ? byLookup[lookupId] : 0;
                            newRow[header] = val;
                        }
                        else
                        {
                            // Unknown header → 0
                            newRow[header] = 0;
                        }
                    }
                }

                exportTable.Rows.Add(newRow);
            }

            return exportTable;
        }

    }
}

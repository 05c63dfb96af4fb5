/*
 * Turns KPI report data into exports. The daily path lays out a batch response as a DataTable,
 * with one header row of weekday names, section heading rows and one row of daily counts per KPI.
 * The monthly path checks the filter, narrows the requested KPI ids to the valid ones and loads
 * the KPI lookup, records and sites from `_repo`. It fills a month-by-site grid with
 * `BuildMonthlySiteKpiBatchResponse`, writes it to an .xls file, uploads that file to S3 and
 * returns its relative path.
 */
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
namespace IncidentReporter.API.BLL
{
    public partial class EmployeeKpiBLL : BaseBLL
    {
        public DataTable ConvertDailySiteKpiExportDataToTable(DailySiteKpiBatchResponseDTO batchResponse, List<PlantKpiDBO> lookup)
        {
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("Section");
            dataTable.Columns.Add("KPI");
            // `start` holds ToDate and `end` holds FromDate, so `totalDays` counts from FromDate
            // to ToDate. If FromDate is two or more days after ToDate, the count passed to
            // Enumerable.Range is negative and it throws.
            DateTime start = batchResponse.ToDate.Date;
            DateTime end = batchResponse.FromDate.Date;
            int totalDays = (start - end).Days;
            // The range includes both ends: FromDate 1 Mar and ToDate 3 Mar give totalDays 2, so
            // the days are 1, 2 and 3 Mar.
            List<DateTime> dateRange = Enumerable.Range(0, totalDays + 1).Select(offset => end.AddDays(offset)).ToList();
            bool isSingleMonth = batchResponse.FromDate.Year == batchResponse.ToDate.Year && batchResponse.FromDate.Month == batchResponse.ToDate.Month;
            // Within one month, headers such as "Monday-05" stay unique because each day number
            // appears once. Across months, the full date is used so that, for example, 05 Jan and
            // 05 Feb don't clash. Every later cell write looks up its column name here.
            Dictionary<DateTime, string> dateColumns = dateRange.ToDictionary(d => d.Date, d => isSingleMonth ? d.ToString("dddd-dd") : d.ToString("dd-MMM-yyyy"));
            // Add initial columns
            foreach (DateTime date in dateRange)
            {
                dataTable.Columns.Add(dateColumns[date]);
            }
            dataTable.Columns.Add("Total");
            // Add day name row
            DataRow dateRow = dataTable.NewRow();
            dateRow["Section"] = string.Empty;
            dateRow["KPI"] = "Day";
            foreach (DateTime date in dateRange)
            {
                dateRow[dateColumns[date]] = date.ToString("ddd");
            }
            dateRow["Total"] = "Total";
            dataTable.Rows.Add(dateRow);
            // ToDictionary throws if the batch holds the same KpiLookupId twice. A null Kpis list
            // gives an empty map.
            Dictionary<int, DailySiteKpiResponseDTO> kpiResponseById = (batchResponse.Kpis ?? new List<DailySiteKpiResponseDTO>()).ToDictionary(x => x.KpiLookupId, x => x);
            HashSet<int> selectedIds = new HashSet<int>((batchResponse.Kpis ?? new List<DailySiteKpiResponseDTO>()).Select(x => x.KpiLookupId));
            // Only lookup entries for KPIs present in the batch are kept, which decides which rows
            // appear and in what order.
            List<PlantKpiDBO> plantKpis = (lookup ?? new List<PlantKpiDBO>()).Where(i => selectedIds.Contains(i.Id)).ToList();
            // Lookup order is used only when at least one kept entry has a Position. Entries
            // without one sort last, and ties are broken by Description.
            if (plantKpis.Any() && plantKpis.Any(x => x.Position.HasValue))
            {
                plantKpis = plantKpis.OrderBy(x => x.Position ?? int.MaxValue).ThenBy(x => x.Description).ToList();
            }
            else
            {
                // With no positioned lookup entries, any matching lookup entries are set aside and
                // the rows follow the batch order instead. They all fall under one "KPIs" section,
                // and a blank name becomes "KPI {id}".
                plantKpis = (batchResponse.Kpis ?? new List<DailySiteKpiResponseDTO>()).Select(k => new PlantKpiDBO
                {
                    Id = k.KpiLookupId,
                    Description = string.IsNullOrWhiteSpace(k.KpiLookupName) ? $"KPI {k.KpiLookupId}" : k.KpiLookupName,
                    Label = "KPIs",
                    Position = int.MaxValue
                }).ToList();
            }
            // Rows are sorted by Position, not by Label. A section heading is therefore written
            // each time the label changes from the previous row. Labels A, B, A in position order
            // produce three heading rows. Labels that differ only in letter case count as the same
            // section.
            string currentSection = null;
            foreach (PlantKpiDBO kpi in plantKpis)
            {
                string section = string.IsNullOrWhiteSpace(kpi.Label) ? "KPIs" : kpi.Label;
                if (!string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase))
                {
                    DataRow sectionRow = dataTable.NewRow();
                    sectionRow["Section"] = section;
                    sectionRow["KPI"] = String.Empty;
                    dataTable.Rows.Add(sectionRow);
                    currentSection = section;
                }
                DataRow row = dataTable.NewRow();
                row["Section"] = String.Empty;
                row["KPI"] = kpi.Description;
                DailySiteKpiResponseDTO kpiData = kpiResponseById.ContainsKey(kpi.Id) ? kpiResponseById[kpi.Id] : new DailySiteKpiResponseDTO { Data = new List<DailySiteKpiItemDTO>() };
                // If several items share a calendar day, only the first one's Count is shown for
                // that day.
                Dictionary<DateTime, DailySiteKpiItemDTO> dataByDate = (kpiData.Data ?? new List<DailySiteKpiItemDTO>()).GroupBy(x => x.Date.Date).ToDictionary(g => g.Key, g => g.First());
                foreach (DateTime date in dateRange)
                {
                    int count = dataByDate.ContainsKey(date.Date) ? dataByDate[date.Date].Count : 0;
                    row[dateColumns[date]] = count;
                }
                // Total takes the response's TotalCount as given and does not add up the day cells
                // shown on the row.
                row["Total"] = kpiData.TotalCount;
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }
        public async Task<API.Models.BaseResponse> ExportMonthlySiteKpiAsync(int orgId, MonthlySiteKpiDataFilterDTO request)
        {
            // The response starts out as Fail. Each early return sets its own status, and only a
            // completed export changes it to Success.
            API.Models.BaseResponse response = new API.Models.BaseResponse(API.Models.ResponseStatus.Fail);
            try
            {
                request ??= new MonthlySiteKpiDataFilterDTO();
                request.OrgId = orgId;
                DAL.Repositories.OrganisationRepo organisationRepo = new DAL.Repositories.OrganisationRepo(_conn);
                OrganisationDBO? org = await organisationRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    // A missing organisation is reported as Error, while the input checks below
                    // report Fail.
                    response.Status = API.Models.ResponseStatus.Error;
                    return response;
                }
                if (request.SiteIds == null || !request.SiteIds.Any())
                {
                    response.Status = API.Models.ResponseStatus.Fail;
                    response.Message = "SiteIds are required.";
                    return response;
                }
                if (request.KpiLookupIds == null || !request.KpiLookupIds.Any())
                {
                    response.Status = API.Models.ResponseStatus.Fail;
                    response.Message = "KpiLookupIds are required.";
                    return response;
                }
                if (request.FromMonth == DateTime.MinValue || request.ToMonth == DateTime.MinValue)
                {
                    response.Status = API.Models.ResponseStatus.Fail;
                    response.Message = "FromDate and ToDate are required.";
                    return response;
                }
                // Both bounds are set to the first day of their month, so any day in the chosen
                // month selects the whole month.
                DateTime fromMonth = new DateTime(request.FromMonth.Year, request.FromMonth.Month, 1);
                DateTime toMonth = new DateTime(request.ToMonth.Year, request.ToMonth.Month, 1);
                if (fromMonth > toMonth)
                {
                    response.Status = API.Models.ResponseStatus.Fail;
                    response.Message = "FromDate cannot be greater than ToDate.";
                    return response;
                }
                List<int> validKpiLookupIds = _repo.GetValidKpiLookupIds(orgId, request.KpiLookupIds);
                if (validKpiLookupIds == null || !validKpiLookupIds.Any())
                {
                    response.Status = API.Models.ResponseStatus.Fail;
                    response.Message = "No valid KPI Lookup Ids found.";
                    return response;
                }
                // The request now carries only the valid ids. Everything after this, including the
                // row order in `BuildMonthlySiteKpiBatchResponse`, uses this filtered list.
                request.KpiLookupIds = validKpiLookupIds;
                List<PlantKpiDBO> plantKpis = _repo.GetPlantKpiLookup(orgId)
                    .Where(i => request.KpiLookupIds.Contains(i.Id))
                    .OrderBy(i => i.Position ?? int.MaxValue)
                    .ThenBy(i => i.Description)
                    .ToList();
                List<MonthlySiteKpiFlatDTO> records = _repo.GetMonthlySiteKpiData(orgId, request.SiteIds, request.KpiLookupIds, fromMonth, toMonth);
                List<MonthlySiteKpiSiteDTO> sites = _repo.GetSitesByIds(request.SiteIds);
                if (sites == null || !sites.Any())
                {
                    // If no sites are found by id, the site list is rebuilt from the distinct site
                    // id and name pairs in the monthly records, sorted by name.
                    sites = (records ?? new List<MonthlySiteKpiFlatDTO>())
                        .GroupBy(x => new { x.SiteId, x.SiteName })
                        .Select(x => new MonthlySiteKpiSiteDTO
                        {
                            SiteId = x.Key.SiteId,
                            SiteName = x.Key.SiteName
                        })
                        .OrderBy(x => x.SiteName)
                        .ToList();
                }
                // Grouping by Id keeps ToDictionary from throwing on duplicate lookup rows; the
                // first Description wins.
                Dictionary<int, string> lookupNameById = plantKpis
                    .GroupBy(x => x.Id)
                    .ToDictionary(g => g.Key, g => g.First().Description);

                MonthlySiteKpiBatchResponseDTO batchResponse = BuildMonthlySiteKpiBatchResponse(
                    request,
                    fromMonth,
                    toMonth,
                    records ?? new List<MonthlySiteKpiFlatDTO>(),
                    sites ?? new List<MonthlySiteKpiSiteDTO>(),
                    lookupNameById
                );
                // If PLANTKPI_EXPORT_FOLDER is missing, Path.Combine below throws, and the catch
                // block reports the error.
                string? attachmentFolderPath = System.Configuration.ConfigurationManager.AppSettings["PLANTKPI_EXPORT_FOLDER"];
                string? dateFormat = System.Configuration.ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                string timezone = organisationRepo.GetTimeZoneByOrgId(orgId);
                DateTime now = DAL.Helpers.TimeConverter.LocalTime(DateTime.UtcNow, timezone);
                string siteName = batchResponse.Sites != null && batchResponse.Sites.Count == 1 ? SanitizeFileNameToken(batchResponse.Sites.First().SiteName) : string.Empty;
                // The file is named with the organisation-local time in the configured format. If
                // no format is set, DateTime.ToString uses its default pattern.
                string fileName = $"MONTHLY_QHSE_KPI_{now.ToString(dateFormat)}";
                string relativeExcelPath = Path.Combine(attachmentFolderPath, $"{fileName}{".xls"}");
                // The relative path is mapped under the application root to get a physical path on
                // the server.
                string excelPath = HttpContext.Current.Server.MapPath("~/" + relativeExcelPath);
                Helpers.ExcelHelper.WriteMonthlySiteKpiReportToExcel(batchResponse, plantKpis, excelPath, org.OrganisationName);
                // The upload reads the file written just above, so these two calls must stay in
                // this order. The caller gets back the relative path, which serves as both the
                // upload key and the FilePath.
                Helpers.AttachmentsHelper.UploadFileToS3(excelPath, relativeExcelPath);
                response.Status = API.Models.ResponseStatus.Success;
                response.Data = new API.Models.BaseResponseData
                {
                    ExportResponse = new API.Models.ExportResponse
                    {
                        FilePath = relativeExcelPath
                    }
                };
            }
            catch (Exception ex)
            {
                // Any exception, from a repository call, the file write or the upload, becomes an
                // Error response that carries the exception message.
                LogError(ex, null, "ExportMonthlySiteKpiAsync");
                response.Status = API.Models.ResponseStatus.Error;
                response.Message = ex.Message;
            }
            return response;
        }
        /// <summary>
        /// Builds a full grid for every requested KPI, month and site, filling any gap with a zero
        /// count. KPIs follow the order of `request.KpiLookupIds`, and sites follow name order.
        /// </summary>
        private MonthlySiteKpiBatchResponseDTO BuildMonthlySiteKpiBatchResponse(
        MonthlySiteKpiDataFilterDTO request,
        DateTime fromMonth,
        DateTime toMonth,
        List<MonthlySiteKpiFlatDTO> records,
        List<MonthlySiteKpiSiteDTO> sites,
        Dictionary<int, string> lookupNameById)
        {
            List<DateTime> monthRange = new List<DateTime>();
            // Both bounds are first-of-month dates, so stepping one month at a time includes both
            // ends. For example, 1 Jan to 1 Mar gives Jan, Feb and Mar.
            for (DateTime dt = fromMonth; dt <= toMonth; dt = dt.AddMonths(1))
            {
                monthRange.Add(dt);
            }
            // Sites with the same SiteId are reduced to the first one found, so each site gets one
            // column per month.
            List<MonthlySiteKpiSiteDTO> orderedSites = (sites ?? new List<MonthlySiteKpiSiteDTO>())
                .GroupBy(x => x.SiteId)
                .Select(x => x.First())
                .OrderBy(x => x.SiteName)
                .ToList();
            Dictionary<int, List<MonthlySiteKpiFlatDTO>> groupedData = (records ?? new List<MonthlySiteKpiFlatDTO>())
                .GroupBy(x => x.KpiLookupId)
                .ToDictionary(g => g.Key, g => g.ToList());
            List<MonthlySiteKpiResponseDTO> kpis = request.KpiLookupIds
                .Select(kpiId =>
                {
                    List<MonthlySiteKpiFlatDTO> kpiRecords = groupedData.ContainsKey(kpiId)
                        ? groupedData[kpiId]
                        : new List<MonthlySiteKpiFlatDTO>();
                    // The name is taken first from the KPI's own records and then from the lookup
                    // map. If neither has one, the name stays null.
                    string? lookupName = kpiRecords.FirstOrDefault()?.KpiLookupName;
                    if (string.IsNullOrWhiteSpace(lookupName) && lookupNameById != null && lookupNameById.ContainsKey(kpiId))
                    {
                        lookupName = lookupNameById[kpiId];
                    }
                    List<MonthlySiteKpiMonthItemDTO> monthlyData = monthRange.Select(month =>
                    {
                        List<MonthlySiteKpiSiteValueDTO> siteValues = orderedSites.Select(site =>
                        {
                            // A record matches only if its MonthDate falls on the same calendar
                            // day as the first-of-month date. When several records match, the
                            // first one is used. Each cell searches all of the KPI's records, so 2
                            // sites over 3 months means 6 searches for each KPI.
                            MonthlySiteKpiFlatDTO? row = kpiRecords.FirstOrDefault(x => x.SiteId == site.SiteId && x.MonthDate.Date == month.Date);
                            return new MonthlySiteKpiSiteValueDTO
                            {
                                SiteId = site.SiteId,
                                Count = row?.Count ?? 0
                            };
                        }).ToList();
                        return new MonthlySiteKpiMonthItemDTO
                        {
                            Month = month,
                            SiteValues = siteValues
                        };
                    }).ToList();
                    return new MonthlySiteKpiResponseDTO
                    {
                        KpiLookupId = kpiId,
                        KpiLookupName = lookupName,
                        TotalCount = monthlyData.Sum(x => x.SiteValues.Sum(y => y.Count)),
                        Data = monthlyData
                    };
                })
                .ToList();
            return new MonthlySiteKpiBatchResponseDTO
            {
                OrgId = request.OrgId,
                FromMonth = fromMonth,
                ToMonth = toMonth,
                Sites = orderedSites,
                Kpis = kpis
            };
        }
    }
}

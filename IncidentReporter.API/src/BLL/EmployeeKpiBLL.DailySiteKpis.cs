/*
 * A partial of EmployeeKpiBLL that handles manual KPI entry and daily per-site KPI reporting.
 * UpdateManualKpiValues matches each item to its KPI config, scores it with
 * CalculateAchievedRating and writes it inside one MySQL transaction on _conn.
 * GetDailySiteKpiDataAsync and ExportDailySiteKpiAsync both check the organisation, the lookup ids
 * and the date range, and narrow the ids to those the repo reports valid. They then expand the
 * stored rows into one zero-filled entry per day per KPI. The export also turns that result into a
 * table, writes an Excel file with a logo, uploads it and returns the relative path.
 */
using AutoMapper.Configuration;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using QRCoder;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Configuration;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using System.Web;


namespace IncidentReporter.API.BLL
{
    public partial class EmployeeKpiBLL : BaseBLL
    {
        /// <summary>
        /// Returns Fail for an empty payload, Success after a commit, and Error with the exception
        /// message after a rollback.
        /// </summary>
        public async Task<BaseResponse> UpdateManualKpiValues(
            int orgId,
            List<KpiManualLookupDTO> request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // This check runs before the connection is opened, so an empty payload never opens
                // _conn or starts a transaction.
                if (request == null || !request.Any())
                {
                    response.Message = "Invalid KPI payload.";
                    return response;
                }

                _conn.Open();
                transaction = _conn.BeginTransaction();

                int currentUserId = _currentUserDetails.CurentUserId;

                var lookupIds = request.Select(x => x.LookupUpId).Distinct().ToList();
                // Configs are loaded in one call, scoped to the first item's KpiMasterId and to
                // all distinct lookup ids in the payload.
                var firstKpiMasterId = request.First().KpiMasterId;

                // Get config from Master table
                var configs = await _repo.GetKpiConfigsByMasterAndLookupIds(
                    orgId, firstKpiMasterId, lookupIds);

                foreach (var item in request)
                {
                    var config = configs.FirstOrDefault(
                        x => x.UserKpiMasterLookupId == item.LookupUpId);

                    // An item whose lookup id has no loaded config is skipped without error, and
                    // the remaining items still commit.
                    if (config == null) continue;

                    int expected = config.ExpectedNumber;
                    string unit = config.Unit;

                    // The expected value comes from the stored config, not from the payload, so
                    // the rating follows the configured target.
                    decimal achievedRating = CalculateAchievedRating(
                        unit,
                        item.AchievedNumber,
                        expected);

                    await _repo.UpdateUserKpiManualValue(
                        orgId,
                        item.UserId,
                        config.Id,              // IMPORTANT → use config Id
                        item.LookupUpId,
                        item.AchievedNumber,
                        achievedRating,
                        currentUserId);
                }

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "KPI values updated successfully.";
            }
            catch (Exception ex)
            {
                // transaction is still null if Open itself threw, hence the null-conditional call.
                transaction?.Rollback();
                LogError(ex, null, "UpdateManualKpiValues");

                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Scores on a 0 to 5 scale by unit. Number: 8 of 10 gives 4, and 12 of 10 gives 6, capped
        /// at 5. Percentage: 70 gives 3.5. Binary gives 5 or 0. A zero or negative achieved value
        /// scores 0 under Number and Percentage.
        /// </summary>
        public decimal CalculateAchievedRating(string unit, decimal achievedNumber, decimal expectedNumber)
        {
            if (string.IsNullOrWhiteSpace(unit) ||
                unit.Equals("NotApplicable", StringComparison.OrdinalIgnoreCase))
                return 0;

            // The NotApplicable check above ignores case, but these cases are matched exactly, so
            // "number" falls to the default and scores 0.
            switch (unit)
            {
                case "Number":
                    // Performance ratio: achieved / expected * 5
                    return expectedNumber > 0 && achievedNumber > 0
                        ? Math.Min((achievedNumber / expectedNumber) * 5, 5)
                        : 0;

                case "Percentage":
                    // Percentage score out of 5
                    return achievedNumber > 0
                        ? Math.Min((achievedNumber / 100) * 5, 5)
                        : 0;

                case "Binary":
                    // Pass/Fail style
                    return expectedNumber == 0
                        ? (achievedNumber == 0 ? 5 : 0)
                        : (achievedNumber >= expectedNumber ? 5 : 0);

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns one entry per valid KPI lookup id. Each entry holds one item per calendar day in
        /// the inclusive range, with days that have no stored row filled with a zero count.
        /// </summary>
        public async Task<BaseResponse> GetDailySiteKpiDataAsync(DailySiteKpiDataFilterDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);

                var organisation = await organisationRepo.GetOrgById(request.OrgId);

                // A missing organisation is reported with Error status, while the validation
                // failures below use Fail.
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                if (request.KpiLookupIds == null || !request.KpiLookupIds.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "KpiLookupIds are required.";
                    return response;
                }

                // Optional safety: prevent reversed date range
                if (request.FromDate.Date > request.ToDate.Date)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "FromDate cannot be greater than ToDate.";
                    return response;
                }

                var validKpiLookupIds = _repo.GetValidKpiLookupIds(request.OrgId, request.KpiLookupIds);


                if (validKpiLookupIds == null || !validKpiLookupIds.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "No valid KPI Lookup Ids found.";
                    return response;
                }

                // The validated ids replace the requested ones, so invalid ids disappear from the
                // response and the output follows the order the repo returns.
                request.KpiLookupIds = validKpiLookupIds;

                var records = _repo.GetDailySiteKpiData(
                    request.OrgId,
                    request.SiteId,
                    request.KpiLookupIds,
                    request.FromDate.Date,
                    request.ToDate.Date);

                // The range is inclusive: FromDate on the 1st and ToDate on the 3rd give a
                // difference of 2 days plus 1, so three dates.
                var dateRange = Enumerable
                    .Range(0, (request.ToDate - request.FromDate).Days + 1)
                    .Select(i => request.FromDate.AddDays(i))
                    .ToList();

                var groupedData = records
                    .GroupBy(x => x.KpiLookupId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                var responseData = request.KpiLookupIds.Select(kpiId =>
                {
                    var kpiRecords = groupedData.ContainsKey(kpiId)
                        ? groupedData[kpiId]
                        : new List<DailySiteKpiFlatDTO>();

                    // The name comes from the first stored row, so a KPI with no rows in the range
                    // has a null name here.
                    var lookupName = kpiRecords.FirstOrDefault()?.KpiLookupName;

                    // If several rows share a date, only the first one is used for that day.
                    var recordDict = kpiRecords
                        .GroupBy(x => x.KpiDate.Date)
                        .ToDictionary(
                            g => g.Key,
                            g => g.First()
                        );

                    var resultData = dateRange.Select(date =>
                    {
                        if (recordDict.ContainsKey(date.Date))
                        {
                            var item = recordDict[date.Date];

                            return new DailySiteKpiItemDTO
                            {
                                Date = date,
                                Day = item.Day,
                                Count = item.Count
                            };
                        }

                        // A day without a row gets Count 0 and a weekday name formatted with
                        // "dddd" in the current culture.
                        return new DailySiteKpiItemDTO
                        {
                            Date = date,
                            Day = date.ToString("dddd"),
                            Count = 0
                        };
                    }).ToList();

                    return new DailySiteKpiResponseDTO
                    {
                        KpiLookupId = kpiId,
                        KpiLookupName = lookupName,
                        TotalCount = resultData.Sum(x => x.Count),
                        Data = resultData
                    };

                }).ToList();

                response.Status = ResponseStatus.Success;
                response.Message = "Daily Site KPI Data Fetched Successfully.";
                response.Data = new DailySiteKpiBatchResponseDTO
                {
                    OrgId = request.OrgId,
                    SiteId = request.SiteId,
                    FromDate = request.FromDate,
                    ToDate = request.ToDate,
                    Kpis = responseData
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetDailySiteKpiDataAsync");
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }

        public async Task<BaseResponse> ExportDailySiteKpiAsync(int orgId, DailySiteKpiDataFilterDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null body is replaced, and the route orgId always overrides any OrgId in the
                // body.
                request = request ?? new DailySiteKpiDataFilterDTO();
                request.OrgId = orgId;

                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                if (request.KpiLookupIds == null || !request.KpiLookupIds.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "KpiLookupIds are required.";
                    return response;
                }

                if (request.FromDate.Date > request.ToDate.Date)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "FromDate cannot be greater than ToDate.";
                    return response;
                }

                var validKpiLookupIds = _repo.GetValidKpiLookupIds(orgId, request.KpiLookupIds);
                if (validKpiLookupIds == null || !validKpiLookupIds.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "No valid KPI Lookup Ids found.";
                    return response;
                }

                request.KpiLookupIds = validKpiLookupIds;

                // Keeps only daily-computed lookups among the validated ids, ordered by Position
                // with nulls last and then by Description. This list is passed to the table
                // conversion together with the data.
                var plantKpiLookupList = _repo.GetPlantKpiLookup(orgId)
                    .Where(i => i.IsDailyComputed && request.KpiLookupIds.Contains(i.Id))
                    .OrderBy(i => i.Position ?? int.MaxValue)
                    .ThenBy(i => i.Description)
                    .ToList();

                var records = _repo.GetDailySiteKpiData(
                    orgId,
                    request.SiteId,
                    request.KpiLookupIds,
                    request.FromDate.Date,
                    request.ToDate.Date) ?? new List<DailySiteKpiFlatDTO>();

                // Maps lookup id to description, taking the first entry for a duplicate id.
                // BuildDailySiteKpiBatchResponse uses it for KPIs whose rows have no name.
                var lookupNameById = (plantKpiLookupList ?? new List<PlantKpiDBO>())
                    .GroupBy(x => x.Id)
                    .ToDictionary(g => g.Key, g => g.First().Description);

                var data = BuildDailySiteKpiBatchResponse(request, records, lookupNameById);
                var dataTable = ConvertDailySiteKpiExportDataToTable(data, plantKpiLookupList ?? new List<PlantKpiDBO>());

                string folderPath = ConfigurationManager.AppSettings["PLANTKPI_EXPORT_FOLDER"];
                string fileFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];

                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // The file name's timestamp is in the organisation's local time, formatted with
                // the EXPORTED_FILE_DATE_FORMAT setting.
                var now = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);

                var locationRepo = new IncidentsRepo(_conn);
                var location = locationRepo.GetLocationByOrgIdAndId(orgId, request.SiteId);
                // The site name is sanitized before it is placed in the file name.
                var sanitizedSiteName = SanitizeFileNameToken(location?.LocationName);

                string fileNameOnly =
                    $"VALTEDEX_{sanitizedSiteName}_EHS_Daily_KPI_{now.ToString(fileFormat)}";

                // filePath stays relative; it is the upload key and the path returned to the
                // client. MapPath resolves the same path under the application root for writing.
                string filePath = Path.Combine(folderPath, $"{fileNameOnly}{".xls"}");
                string physicalFilePath = System.Web.HttpContext.Current.Server.MapPath("~/" + filePath);

                string organisationBannerUrl = string.Empty;
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                // Prefers the banner, then the icon. A value starting with http is used as is;
                // otherwise it is joined to MEDIA_SERVER_URL with exactly one slash, so media/ and
                // /a.png give media/a.png.
                var orgBanner = !string.IsNullOrWhiteSpace(organisation.OrganisationBanner)
                    ? organisation.OrganisationBanner
                    : organisation.OrganisationIcon;
                if (!string.IsNullOrWhiteSpace(orgBanner))
                {
                    if (orgBanner.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        organisationBannerUrl = orgBanner;
                    }
                    else if (!string.IsNullOrWhiteSpace(mediaServerUrl))
                    {
                        organisationBannerUrl = mediaServerUrl.TrimEnd('/') + "/" + orgBanner.TrimStart('/');
                    }
                }
                string productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
                // The product logo is used only when no organisation image resolved. A relative
                // value is mapped to a local physical path rather than a URL.
                if (string.IsNullOrWhiteSpace(organisationBannerUrl) && !string.IsNullOrWhiteSpace(productLogo))
                {
                    if (productLogo.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        organisationBannerUrl = productLogo;
                    }
                    else
                    {
                        string relativeProductLogoPath = productLogo.StartsWith("~")
                            ? productLogo
                            : "~/" + productLogo.TrimStart('/');

                        organisationBannerUrl = System.Web.HttpContext.Current.Server.MapPath(relativeProductLogoPath);
                    }
                }

                ExcelHelper.WriteDailySiteKpiReportToExcel(
                    dt: dataTable,
                    filePath: physicalFilePath,
                    organisationName: organisation.OrganisationName,
                    reportMonthDate: data.FromDate,
                    logoSource: organisationBannerUrl);

                // The file is uploaded after it is fully written, under the same relative path
                // returned below.
                AttachmentsHelper.UploadFileToS3(physicalFilePath, filePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = filePath
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportDailySiteKpiAsync");
                response.Status = ResponseStatus.Error;
                // Unlike the other methods, the exception text is not returned; it only goes to
                // the log.
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        /// <summary>
        /// Builds the same per-KPI, per-day expansion as GetDailySiteKpiDataAsync, with two
        /// differences. It falls back to lookupNameById for names, and it takes the range from the
        /// date parts only, so time-of-day values cannot shorten it.
        /// </summary>
        private DailySiteKpiBatchResponseDTO BuildDailySiteKpiBatchResponse(
    DailySiteKpiDataFilterDTO request,
    List<DailySiteKpiFlatDTO> records,
    Dictionary<int, string> lookupNameById)
        {
            var dateRange = Enumerable
                .Range(0, (request.ToDate.Date - request.FromDate.Date).Days + 1)
                .Select(i => request.FromDate.Date.AddDays(i))
                .ToList();

            var groupedData = (records ?? new List<DailySiteKpiFlatDTO>())
                .GroupBy(x => x.KpiLookupId)
                .ToDictionary(g => g.Key, g => g.ToList());

            var responseData = request.KpiLookupIds.Select(kpiId =>
            {
                var kpiRecords = groupedData.ContainsKey(kpiId)
                    ? groupedData[kpiId]
                    : new List<DailySiteKpiFlatDTO>();

                var lookupName = kpiRecords.FirstOrDefault()?.KpiLookupName;
                // A KPI with no rows, or whose rows have a blank name, takes its description from
                // the plant lookup list when there is one.
                if (string.IsNullOrWhiteSpace(lookupName) &&
                    lookupNameById != null &&
                    lookupNameById.ContainsKey(kpiId))
                {
                    lookupName = lookupNameById[kpiId];
                }

                var recordDict = kpiRecords
                    .GroupBy(x => x.KpiDate.Date)
                    .ToDictionary(
                        g => g.Key,
                        g => g.First()
                    );

                var resultData = dateRange.Select(date =>
                {
                    if (recordDict.ContainsKey(date.Date))
                    {
                        var item = recordDict[date.Date];

                        return new DailySiteKpiItemDTO
                        {
                            Date = date,
                            Day = item.Day,
                            Count = item.Count
                        };
                    }

                    // Days with no row count as 0, and TotalCount below sums only the days in
                    // range.
                    return new DailySiteKpiItemDTO
                    {
                        Date = date,
                        Day = date.ToString("dddd"),
                        Count = 0
                    };
                }).ToList();

                return new DailySiteKpiResponseDTO
                {
                    KpiLookupId = kpiId,
                    KpiLookupName = lookupName,
                    TotalCount = resultData.Sum(x => x.Count),
                    Data = resultData
                };
            }).ToList();

            return new DailySiteKpiBatchResponseDTO
            {
                OrgId = request.OrgId,
                SiteId = request.SiteId,
                FromDate = request.FromDate,
                ToDate = request.ToDate,
                Kpis = responseData
            };
        }
    }
}

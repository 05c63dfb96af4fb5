/*
 * Builds the KPI report, dashboard and export responses for one organisation. Every method starts
 * from a Fail response, calls the repository and reshapes the rows it returns, then sets Success
 * with the data. Any exception is logged under the method's name and turned into an Error response
 * with a generic message. The employee report adds each user's accessible location names and nests
 * the rows under KPI master, then user. The plant methods first check that the organisation
 * exists; the export also writes an Excel file, uploads it and returns its relative path.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class EmployeeKpiBLL : BaseBLL
    {
        /// <summary>
        /// Returns one entry per KPI master. Each entry lists its users sorted by name, with their
        /// site names and their per-KPI ratings. A null filter is replaced by a default one, so the
        /// filter fields read below are never null.
        /// </summary>
        public async Task<BaseResponse> GetEmployeeRatingReport(int orgId,EmployeeKpiRatingFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (filter == null)
                {
                    filter = new EmployeeKpiRatingFilter();
                }

                List<EmployeeKpiRatingDTO> results = await _repo.GetEmployeeRatingReport(filter, orgId);

                // Site names are looked up only for users that appear in the result, and each user
                // is looked up once.
                List<int> userIds = results.Select(d => d.UserId).Distinct().ToList();
                var siteMap = new Dictionary<int, List<string>>();
                if (userIds.Any())
                {
                    var configRepo = new IncidentsRepo(_conn);
                    var userSiteData = configRepo.GetUserAccessibleLocations(orgId, userIds,filter.SiteId);

                    // Collects each user's location names into a list keyed by user id. For
                    // example, rows (5,"A"), (5,"B") and (7,"C") become {5:["A","B"], 7:["C"]}.
                    // The lookup is limited by filter.SiteId, so a user may be missing from the
                    // map.
                    siteMap = userSiteData
                       .GroupBy(s => s.UserId)
                       .ToDictionary(
                           g => g.Key,
                           g => g.Select(x => x.LocationNames).ToList()
                       );
                }
               
                // Loaded only when the filter names a KPI master, and the same config object is
                // attached to every master group below. Otherwise Config is null.
                var config = filter.KpiMasterId.HasValue ? _repo.GetUserKpiMasterConfig(orgId, filter.KpiMasterId.Value) : null;
                // Groups twice: first by master id and name, then by user id, name and
                // OverallRating. A user whose rows carry two different OverallRating values under
                // one master therefore appears as two summaries. A user with no entry in siteMap
                // gets null SiteNames, not an empty list.
                List<UserKpiRatingResultDto> groupedResults = results
                       .GroupBy(d => new { d.UserKpiMasterId, d.UserKpiMasterName })
                       .Select(g => new UserKpiRatingResultDto
                       {
                           UserKpiMasterId = g.Key.UserKpiMasterId,
                           UserKpiMasterName = g.Key.UserKpiMasterName,
                           Config = config,
                           Summary = g
                              .GroupBy(x => new { x.UserId, x.UserName, x.OverallRating })
                              .Select(ug => new UserKpiRatingSummary
                              {
                                  UserId = ug.Key.UserId,
                                  UserName = ug.Key.UserName,
                                  OverallRating = ug.Key.OverallRating,
                                  SiteNames = siteMap.TryGetValue(ug.Key.UserId, out var sites) ? sites : null,
                                  Ratings = ug.Select(kpi => new KpiRatings
                                  {
                                      LookupId = kpi.LookupId,
                                      Description = kpi.Description,
                                      AchievedNumber = kpi.AchievedNumber,
                                      Rating = kpi.Rating
                                  }).ToList()
                              })
                              .OrderBy(s => s.UserName)
                              .ToList()
                       })
                       .ToList();

                // User filtering is applied after grouping. A master whose users are all filtered
                // out stays in the result with an empty Summary.
                if (filter.UserId !=null && filter.UserId.Any())
                {
                    groupedResults.ForEach(r =>
                    {
                        r.Summary = r.Summary
                            .Where(s => filter.UserId.Contains(s.UserId))
                            .OrderBy(s => s.UserName)
                            .ToList();
                    });
                }
                response.Status = ResponseStatus.Success;
                response.Data = groupedResults;
            }
            catch (Exception ex)
            {
                // The exception detail goes only to the log; callers see just the generic message.
                LogError(ex, null, "GetEmployeeRatingReport");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Returns the repository's dashboard rows for one site. An unknown organisation returns
        /// 404 with the Fail status.
        /// </summary>
        public async Task<BaseResponse> GetPlantKpiDashboardAsync(int orgId,int siteId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                List<PlantKpiDashboardDTO> result  = await _repo.GetPlantKpiDashboardAsync(orgId,siteId);

                // A null or empty repository result becomes an empty list with Success, so callers
                // never receive null Data on success.
                if (result == null || !result.Any())
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new List<PlantKpiDashboardDTO>();
                    return response;
                }   

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetPlantKpiDashboardAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        /// <summary>
        /// Returns one average-rating entry for each site. Sites with no KPI data are included with
        /// a rating of zero.
        /// </summary>
        public async Task<BaseResponse> GetPlantKpiDashboardForSitesAsync(int orgId,List<int> siteIds)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // When no sites are given, the sites the current user can access are used. This
                // makes the result depend on the caller's identity.
                if (siteIds == null || !siteIds.Any())
                {
                    siteIds = new IncidentsRepo(_conn)
                              .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                var incidentRepo = new IncidentsRepo(_conn);
                List<LocationDBO> allSites = incidentRepo.GetIncidentSitesForOrg(orgId, siteIds);
                List<SiteKpiAverageDTO> kpiData = await _repo.GetSiteKpiAveragesAsync(orgId, siteIds);

                // Keyed by site name, not id. If two KPI rows share a site name, ToDictionary
                // throws, and the catch turns that into the Error response.
                var siteDict = kpiData?.ToDictionary(x => x.SiteName, x => x);

                // A null KPI result gives an empty map, so every site falls through to the
                // zero-rating branch.
                if(siteDict == null) siteDict = new Dictionary<string, SiteKpiAverageDTO>();   

                // The output keeps the order and count of allSites, and KPI rows are matched by
                // location name. For example, sites "North" and "South" with KPI data only for
                // "North" give [North's row, {South, 0}].
                var combined = allSites.Select(site =>
                {
                    if (!siteDict.ContainsKey(site.LocationName))
                    {
                        return new SiteKpiAverageDTO
                        {
                            SiteName = site.LocationName,
                            AverageRating = 0
                            
                        };
                    }
                    else
                    {
                        return siteDict[site.LocationName];
                    }
                }).ToList();
              


                response.Status = ResponseStatus.Success;
                response.Data = combined;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetPlantKpiDashboardForSitesAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        /// <summary>
        /// filter must not be null. Reading filter.SiteIds on a null filter throws inside the try
        /// and produces the Error response.
        /// </summary>
        public async Task<BaseResponse> GetPlantKPIReport(int orgId, int kpiMasterId, PlantSiteReport filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO org = await orgRepo.GetOrgById(orgId);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // A missing KPI master returns 404 with the Error status, like the
                // missing-organisation case above.
                PlantKpiMasterDBO plantKpimaster = await _repo.GetPlantKpiMasterById(kpiMasterId).ConfigureAwait(false);

                if (plantKpimaster == null)
                {
                    response.Message = "KPI Master does not Exist";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    return response;
                }
                List<PlantKpiFlatDTO> rawData = await _repo.GetPlantKPIReport(orgId, kpiMasterId, filter.SiteIds);

                // No rows returns an empty report list, and Status is not changed on this path.
                if (rawData == null || !rawData.Any())
                {
                    response.Data = new List<PlantKpiReportDTO>();
                    return response;
                }

                // The group key holds the lookup id together with its description, unit, all six
                // rating thresholds, date range and IsManual. Rows for the same lookup that differ
                // in any of these become separate report entries, each with its own site list.
                var grouped = rawData
                    .GroupBy(kpi => new
                    {
                        kpi.LookupId,
                        kpi.Description,
                        kpi.Unit,
                        kpi.Rating_0,
                        kpi.Rating_1,
                        kpi.Rating_2,
                        kpi.Rating_3,
                        kpi.Rating_4,
                        kpi.Rating_5,
                        kpi.StartDate,
                        kpi.EndDate,
                        kpi.IsManual
                    })
                    .Select(g => new PlantKpiReportDTO
                    {
                        LookupId = g.Key.LookupId,
                        Description = g.Key.Description,
                        Unit = g.Key.Unit,
                        Rating_0 = g.Key.Rating_0,
                        Rating_1 = g.Key.Rating_1,
                        Rating_2 = g.Key.Rating_2,
                        Rating_3 = g.Key.Rating_3,
                        Rating_4 = g.Key.Rating_4,
                        Rating_5 = g.Key.Rating_5,
                        StartDate = g.Key.StartDate,
                        EndDate = g.Key.EndDate,
                        IsManual = g.Key.IsManual,
                        Sites = g.Select(s => new PlantKpiSiteResponseDTO
                        {
                            Id = s.SiteId,
                            Name = s.SiteName,
                            AchievedNumber = s.AchievedNumber ?? 0,
                            AchievedRating = s.AchievedRating ?? 0
                        }).ToList()
                    })
                    .ToList();

                response.Status = ResponseStatus.Success;
                response.Data = grouped;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetPlantKPIReport");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        /// <summary>
        /// Writes the plant KPI summary to an .xls file, uploads it and returns the relative file
        /// path. The column layout depends on an organisation preference for the KPI module.
        /// </summary>
        public async Task<BaseResponse> ExportPlantKPISummary(int orgId, ExportPlantSiteReport exportFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO org = await organisationRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // If no SiteIds are provided in the filter then get all sites the user has access to
                if (exportFilter.SiteIds == null || !exportFilter.SiteIds.Any())
                {
                    // This replaces SiteIds on the caller's filter object itself, so the caller
                    // sees the substituted list after the call.
                    exportFilter.SiteIds = new IncidentsRepo(_conn)
                                  .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                // Retrieve the list of KPI summaries
                List<PlantKpiFlatDTO> result = await _repo.GetPlantMasterReport(orgId, exportFilter);
                // Only null is rejected here. An empty list goes on through the converters, the
                // file write and the upload.
                if (result == null)
                {
                    response.Message = "Plant KPI Summary not found";
                    return response;
                }

                var organisationPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
                var talteTorRepo = new TaltetorRepo(_conn);
                int kpiModuleId = talteTorRepo.GetMimetoModuleIdByModuleName("KPI");
                DataTable dtPlantKpi;
                // When the preference says to export all columns, the converter is given the org
                // id. Otherwise the column choice comes from the export filter.
                if (Helpers.Utils.GetExportAllColumnsByDefaultFlag(organisationPreferences, kpiModuleId))
                {
                    dtPlantKpi = ConvertPlantKpiToDataTable(result, orgId);
                }
                else
                {
                    dtPlantKpi = ConvertPlantKpiToDataTableWithCustomColumns(result, exportFilter);
                }

                string exportPath = ConfigurationManager.AppSettings["PLANTKPI_EXPORT_FOLDER"];
                string fileNameDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                string timezone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // The current time is shifted to the organisation's time zone and is used only to
                // build the file name.
                DateTime exportDate = TimeConverter.LocalTime(DateTime.UtcNow, timezone);

                // The file name is the fixed prefix followed by the export date, formatted with
                // the configured pattern. Two exports that format to the same string get the same
                // path.
                string plantKpiFileName = string.Format("TELMEVO_PlantKPI_{0}", exportDate.ToString(fileNameDateFormat));
                string filePath = Path.Combine(exportPath, string.Format("{0}{1}", plantKpiFileName, ".xls"));
                // The configured folder must be relative to the application root. MapPath needs a
                // live HttpContext.Current, so this only works while serving a request.
                string fullFilePath = System.Web.HttpContext.Current.Server.MapPath("~/" + filePath);

                // The file name without its extension is also used as the sheet name. No header
                // details are passed, so an empty dictionary is used.
                var dataTables = new KeyValuePair<string, DataTable>(plantKpiFileName, dtPlantKpi);
                Dictionary<string, DataTable> headerDetails = new Dictionary<string, DataTable>();
                
                // The file is written to the local server path first, then uploaded using the
                // relative path. The same relative path is returned to the caller in
                // ExportResponse.FilePath.
                ExcelHelper.WriteMultipleSheetsDataToExcel(dataTables,headerDetails, fullFilePath);
                AttachmentsHelper.UploadFileToS3(fullFilePath, filePath);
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
                LogError(ex, null, "ExportPlantKPISummary");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }
    }
}

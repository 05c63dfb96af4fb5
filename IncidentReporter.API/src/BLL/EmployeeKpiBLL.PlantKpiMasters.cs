/*
 * Implements the site-level KPI master operations and shared dropdown queries of the employee KPI
 * business layer, wrapping repository calls in BaseResponse results. UpdatePlantKpiMaster is the
 * only writer: it validates the organisation, master and name, then rewrites the master row,
 * replaces its config and site links, and rebuilds per-site KPI records through
 * HandlePlantKpisFromKpiMasterAsync, all inside one transaction on the shared _conn. The read
 * methods fetch grid, detail, lookup, summary and report data, and reshape it into DTOs. Each
 * public method starts from a Fail response, catches every exception, logs it and returns Error
 * with a generic message.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class EmployeeKpiBLL : BaseBLL
    {
        #region Site-level Kpi Master

        /// <summary>
        /// Replaces a master's definition as a whole rather than patching it: the name and dates
        /// are overwritten, all config rows and site links are soft-deleted, and the lists from the
        /// request are inserted again. The site KPI records are then regenerated from the freshly
        /// stored configs.
        /// </summary>
        public async Task<BaseResponse> UpdatePlantKpiMaster(int orgId,int masterId, PlantKpiMasterUpdateDTO request)
        {
            // Every early return below leaves this Fail status; the duplicate-name branch is the
            // one that reports Error instead.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                _conn.Open();
                // The transaction opens before the checks, and only the path that reaches Commit
                // keeps changes; any exception rolls back.
                transaction = _conn.BeginTransaction();

                // ORG CHECK
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                // The validation returns happen before any write, so a rejected request has
                // changed nothing.
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    // GetHashCode on this enum yields its numeric value, 404.
                    response.HttpStatusCode = System.Net.HttpStatusCode.NotFound.GetHashCode() ;
                    return response;
                }

                // MASTER CHECK
                if (!_repo.CheckIfPlantKpiMasterExistById(masterId))
                {
                    response.Message = "Kpi Master not found for the given Id.";
                    response.HttpStatusCode = System.Net.HttpStatusCode.NotFound.GetHashCode();
                    return response;
                }

                // DUPLICATE NAME CHECK
                if (await _repo.IsPlantKpiMasterNameExistsAsync(orgId,request.KpiMasterName, masterId))
                {
                    response.Message = "KPI Master Name already exist.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                // One timestamp is shared by the master, config and site rows written in this
                // call, so they carry identical audit times.
                var now = DateTime.UtcNow;


                var updateMaster = new PlantKpiMasterDBO
                {
                    Id = masterId,
                    OrganisationId = orgId,
                    KpiMasterName = request.KpiMasterName,
                    StartDate = request.StartDate,
                    EndDate = request.EndDate,
                    ModifiedOn = now,
                    ModifiedBy = currentUserId
                };

                // UPDATE MASTER
                await _repo.UpdatePlantKpiMasterAsync(updateMaster);

                // REPLACE CONFIG
                await _repo.SoftDeletePlantKpiConfigByMasterId(masterId, currentUserId);

                if (request.ExpectedNumbers != null && request.ExpectedNumbers.Any())
                {
                    // Each expected-number entry becomes one active config row carrying its
                    // lookup, unit and the six rating thresholds Rating0 to Rating5.
                    var configs = request.ExpectedNumbers.Select(en => new PlantKpiMasterConfigDBO
                    {
                        OrganisationId = orgId,
                        PlantKpiMasterId = masterId,
                        PlantKpiMasterLookupId = en.MasterLookupId,
                        Unit = en.Unit,
                        Rating0 = en.Rating0,
                        Rating1 = en.Rating1,
                        Rating2 = en.Rating2,
                        Rating3 = en.Rating3,
                        Rating4 = en.Rating4,
                        Rating5 = en.Rating5,
                        CreatedOn = now,
                        CreatedBy = currentUserId,
                        ModifiedOn = now,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    }).ToList();

                    await _repo.InsertPlantKpiConfig(configs);
                }

                // REPLACE SITES
                await _repo.SoftDeletePlantKpiSitesByMasterId(masterId);

                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    var siteEntries = request.SiteIds.Select(siteId => new PlantKpiMasterSitesDBO
                    {
                        KpiMasterId = masterId,
                        OrganisationId = orgId,
                        SiteId = siteId,
                        CreatedOn = now,
                        CreatedBy = currentUserId,
                        Status = RecordStatus.Active
                    }).ToList();

                    await _repo.InsertPlantKpiSitesAsync(siteEntries);
                }

                // UPDATE SITE KPI RECORDS
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    // Configs are read back from the store rather than built from the request, so
                    // each one carries its stored Id, which the site KPI records reference.
                    var masterConfig = await _repo.GetPlantKpiMasterConfigs(orgId, masterId);
                    await HandlePlantKpisFromKpiMasterAsync(orgId, request.SiteIds, masterConfig, masterId,KpiEvent.Update);
                }

                transaction.Commit();

                response.Message = "KPI Master updated successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "UpdatePlantKpiMaster");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Genearte Kpi Master UID
        /// </summary>
        public string GeneratePlantKPIUid()
        {
            // Draws random UIDs until the repository reports one that no existing master uses; the
            // loop has no attempt limit and returns the first unused value.
            string uid;
            bool exists;

            do
            {
                uid = RandomGenerationHelper.GenerateRandomUID();
                exists = _repo.VerifyWhetherPlantKPIMasterUIDExists(uid);
            } while (exists);

            return uid;
        }

        /// <summary>
        /// Creates site KPI records for every site and config of the KPI master
        /// </summary>
        private async Task HandlePlantKpisFromKpiMasterAsync(int orgId, List<int> sites, List<PlantKpiMasterConfigDBO> config, int masterId, KpiEvent type)
        {
            var currentUserId = _currentUserDetails.CurentUserId;
            var now = DateTime.UtcNow;

            // Nothing is deleted or inserted when there are no sites or no configs.
            if (!sites.Any() || config == null || config.Count == 0)
                return;

            // These lookup and config Id lists scope the soft delete to the records of these sites
            // that belong to this master's configs.
            var lookupId = config.Select(u => u.PlantKpiMasterLookupId).ToList();
            var masterConfigIds = config.Select(u=>u.Id).ToList();
            var plantMaster = await _repo.GetPlantKpiMasterById(masterId);
            // Delete existing records
            if (type == KpiEvent.Update)
                await _repo.softDeleteSiteKpiRecord(orgId, sites, lookupId, currentUserId, masterConfigIds);

            var siteKpis = new List<SiteKpiDBO>();

            foreach (var siteId in sites)
            {
                foreach (var dbo in config)
                {
                    siteKpis.Add(new SiteKpiDBO
                    {
                        SiteId = siteId,
                        OrganisationId = orgId,
                        PlantKpiMasterConfigId = dbo.Id,
                        PlantKpiMasterLookupId = dbo.PlantKpiMasterLookupId,
                        StartDate = plantMaster.StartDate,
                        EndDate = plantMaster.EndDate,
                        CreatedOn = now,
                        ModifiedOn = now,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    });
                }
            }

            if (siteKpis.Any())
                await _repo.InsertSiteKpisAsync(siteKpis);
        }

        /// <summary>
        /// Turns the filter's local calendar days into a UTC range covering whole days. FromDate
        /// becomes local midnight, and ToDate becomes the last tick before the next local midnight.
        /// For an org at UTC+5:30, a FromDate day starts at 18:30 UTC on the previous day.
        /// </summary>
        private void ApplyDateFilters(UserKpiMasterFilterDTO filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.FromDate.HasValue)
            {
                var localFrom = filter.FromDate.Value.Date;
                // Date drops any time part first, so a FromDate sent with a time still starts at
                // that day's midnight.
                filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(localFrom, orgTimeZone);
            }

            if (filter.ToDate.HasValue)
            {
                var localTo = filter.ToDate.Value.Date;
                // Adding one day and subtracting one tick makes the range include everything up to
                // 23:59:59.9999999 local on ToDate.
                filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(
                    localTo.AddDays(1).AddTicks(-1),
                    orgTimeZone
                );
            }
        }

        /// <summary>
        /// Builds one user's summary for a master from flat repository rows, one row per KPI.
        /// </summary>
        public BaseResponse GetUserKpiSummary(int orgId, int userId, int kpiMasterId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var kpiList = _repo.GetUserKpiSummary(orgId, userId, kpiMasterId);

              
                // An empty result is reported as a missing master with 404.
                if (kpiList == null || !kpiList.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Kpi Master not found for the given Id.";
                    response.HttpStatusCode = System.Net.HttpStatusCode.NotFound.GetHashCode();
                    return response;
                }

                // The header fields are taken from the first row, since all the rows repeat the
                // same master and user values.
                var kpiMasterSummary = new UserKpiSummaryDTO
                {   KpiMasterId = kpiMasterId,
                    KpiMasterName= kpiList.First().KpiMasterName,
                    UserId = kpiList.First().UserId,
                    StartDate = kpiList.First().StartDate,
                    EndDate = kpiList.First().EndDate,
                    UserKpisList = kpiList.Select(kpi => new UserKpiItemDTO
                    {
                        LookupId = kpi.LookupId,
                        Unit = kpi.Unit,
                        IsUnitNotApplicable = kpi.Unit == null,
                        Description = kpi.Description,
                        ExpectedNumber = kpi.ExpectedNumber,
                        AchievedNumber = kpi.AchievedNumber,
                        Rating = kpi.Rating,
                        IsManual=kpi.IsManual
                    }).ToList()
                };

                response.Status = ResponseStatus.Success;
                response.Data = kpiMasterSummary;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetUserKpiSummary));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Returns the organisation's KPI lookup entries, optionally narrowed by their
        /// daily-computed flag.
        /// </summary>
        public async Task<BaseResponse> GetPlantKpiLookupAsync(int orgId,bool? isDailyComputed)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = System.Net.HttpStatusCode.NotFound.GetHashCode();
                    return response;
                }

                var data = _repo.GetPlantKpiLookup(orgId);
                // When the flag is null no filter is applied and every lookup entry is returned.
                if (isDailyComputed.HasValue&& isDailyComputed.HasValue)
                {
                    data = data.Where(i => i.IsDailyComputed == isDailyComputed.Value).ToList();
                }
                response.Status = ResponseStatus.Success;
                response.Data = data;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetPlantKpiLookupAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Assembles the master detail from three reads: the basic record first, then its sites and
        /// its config attached onto it.
        /// </summary>
        public async Task<BaseResponse> GetPlantKpiMasterDetailsAsync(int orgId, int kpiMasterId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = System.Net.HttpStatusCode.NotFound.GetHashCode();
                    return response;
                }
                // Fetch master record
                var masterRecord = _repo.GetPlantKpiMasterBasic(orgId, kpiMasterId);
                // A missing master returns 404 before the sites and config are queried.
                if (masterRecord == null)
                {
                    response.Message = "User Kpi Master Record Not Found";
                    response.HttpStatusCode = System.Net.HttpStatusCode.NotFound.GetHashCode();
                    return response;
                }

                // Fetch sites
                masterRecord.Sites = _repo.GetPlantKpiMasterSites(orgId, kpiMasterId);

                // Fetch config
                masterRecord.Config = _repo.GetKpiMasterConfig(orgId, kpiMasterId);               

                response.Status = ResponseStatus.Success;
                response.Data = masterRecord;

                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetPlantKpiMasterDetailsAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Returns one page of masters and the total count, each master with the names of its
        /// linked sites.
        /// </summary>
        public BaseResponse GetAllPlantKpiMasters(PlantKpiMasterFilterDTO filter, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            int total = 0;


            try
            {
                
                if (filter is null)
                {
                    // A null filter is replaced by a default one so that the time zone conversion
                    // and the page cap below can run.
                    filter = new PlantKpiMasterFilterDTO();
                }

                // The organisation's stored time zone id is resolved to a TimeZoneInfo, which the
                // date conversion uses to interpret the filter dates as org-local days.
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId));
                int currentUserId = _currentUserDetails.CurentUserId;
                ApplyDateFilters(filter, orgTimeZone);

                // Caps the page size at the configured maximum: with MAX_PAGE_LIMIT 100, a request
                // for 500 becomes 100 and a request for 20 stays 20.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                filter.PageLimit = filter.PageLimit > maxPageLimit ? maxPageLimit : filter.PageLimit;

                var result = _repo.GetPlantKpiMasterGrid(filter, orgId, currentUserId, out total);
                // All site links for the organisation are loaded in one query and matched to
                // masters in memory, rather than queried once per master.
                var sites = _repo.GetAllKpiMasterSitesByOrgId(orgId);
                foreach (var item in result)
                {

                    // Site names are sorted and then de-duplicated, so each name appears once in
                    // alphabetical order.
                    item.Sites = sites
                        .Where(x => x.KpiMasterId == item.Id)
                        .OrderBy(x => x.SiteName)
                        .Select(x => x.SiteName)
                        .Distinct()
                        .ToList();
                }
                response.Status = ResponseStatus.Success;
                // The anonymous object is what clients receive: the page under result and the
                // unpaged count under total.
                response.Data = new
                {
                    result = result,
                    total=total
                };               
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetAllPlantKpiMasters));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Same whole-day UTC conversion as the UserKpiMasterFilterDTO overload, applied here to
        /// the plant grid filter.
        /// </summary>
        private void ApplyDateFilters(PlantKpiMasterFilterDTO filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.FromDate.HasValue)
            {
                var localFrom = filter.FromDate.Value.Date;
                filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(localFrom, orgTimeZone);
            }

            if (filter.ToDate.HasValue)
            {
                var localTo = filter.ToDate.Value.Date;
                filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(
                    localTo.AddDays(1).AddTicks(-1),
                    orgTimeZone
                );
            }
        }

        /// <summary>
        /// Pivots flat report rows, one per KPI and site, into one entry per KPI that lists its
        /// sites with their achieved number and rating.
        /// </summary>
        public async Task<BaseResponse> GetPlantMasterReport(int orgId,PlantSiteReport filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var raw = await _repo.GetPlantMasterReport(orgId,filter);

                // With no rows, Data is an empty list but the status stays Fail.
                if (raw == null || !raw.Any())
                {
                    response.Data = new List<PlantKpiSummaryDTO>();
                    return response;
                }

                var result = raw
                    .GroupBy(kpi => new
                    {
                        kpi.LookupId,
                        kpi.Description,
                        kpi.Rating_0,
                        kpi.Rating_1,
                        kpi.Rating_2,
                        kpi.Rating_3,
                        kpi.Rating_4,
                        kpi.Rating_5
                    })
                    .Select(g => new PlantKpiSummaryDTO
                    {
                        LookupId = g.Key.LookupId,
                        Description = g.Key.Description,
                        Rating_0 = g.Key.Rating_0,
                        Rating_1 = g.Key.Rating_1,
                        Rating_2 = g.Key.Rating_2,
                        Rating_3 = g.Key.Rating_3,
                        Rating_4 = g.Key.Rating_4,
                        Rating_5 = g.Key.Rating_5,
                        Sites = g.Select(s => new PlantKpiSiteDTO
                        {
                            Id = s.SiteId,
                            Name = s.SiteName,
                            AchievedNumber = s.AchievedNumber,
                            AchievedRating = s.AchievedRating
                        }).ToList()
                    })
                    .ToList();

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetPlantMasterReport));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Lists plant KPI masters for a dropdown, always scoped to the calling user.
        /// </summary>
        public BaseResponse GetPlantKpiMasterDropdown(int orgId, KpiDropdownFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (filter is null)
                {
                    filter = new KpiDropdownFilter();
                }
                // UserId is overwritten with the current user, so any UserId sent by the client is
                // ignored.
                filter.UserId = _currentUserDetails.CurentUserId;
                var data = _repo.GetPlantKpiMasterDropdown(filter, orgId);
                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    data = data
                };

            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetPlantKpiMasterDropdown));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }


        #endregion

        #region Common

        /// <summary>
        /// Lists employee KPI masters for a dropdown; unlike the plant variant, the filter reaches
        /// the repository as received, with only null replaced by a default.
        /// </summary>
        public BaseResponse GetEmployeeKpiMasterDropdown(int orgId, KpiDropdownFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (filter is null)
                {
                    filter = new KpiDropdownFilter();
                }
              
                var data = _repo.GetEmployeeKpiMasterDropdown(filter, orgId);
                response.Status = ResponseStatus.Success;
                // Wrapping the list under data keeps the response shape the same as the plant
                // dropdown's.
                response.Data = new
                {
                    data = data
                };

            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetEmployeeKpiMasterDropdown));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        #endregion
    }
}

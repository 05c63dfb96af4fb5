/*
 * Business logic for recording site KPI values and for reading them back as a monthly grid. The
 * three write methods for daily counts, monthly counts and manual plant values share one pattern:
 * validate the input, open the shared connection, start a MySQL transaction, hand the rows to the
 * repository, and commit, or roll back in the catch block. UpdateManualPlantKpiValues scores each
 * value with CalculatePlantAchievedRating before saving it. GetMonthlySiteKpiDataAsync builds a
 * zero-filled grid of KPI by month by site, using TrimDecimal to clean the counts.
 * UpdateUserKpiMasterAsync replaces a master's configs, sites and roles in one transaction.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class EmployeeKpiBLL : BaseBLL
    {
        /// <summary>
        /// Saves a batch of daily KPI counts for one organisation and site. Validation failures
        /// return Fail, a missing organisation returns Error, and any exception rolls back the
        /// transaction, is logged and returns Error with the exception message.
        /// </summary>
        public async Task<BaseResponse> UpdateDailySiteKpiDataAsync(DailySiteKpiUpdateDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // An empty Items list is rejected before any database access, so no connection is
                // opened and no transaction is started for an empty batch.
                if (request == null || request.Items == null || !request.Items.Any())
                {
                    response.Message = "No valid KPI Lookup Ids found.";
                    return response;
                }

                var BllOrgRepo = new OrganisationRepo(this._conn);
                var org = await BllOrgRepo.GetOrgById(request.OrgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId"; response.Status = ResponseStatus.Error;
                    return response;
                }

                // The connection is opened only after the organisation check passes, so the
                // transaction covers only the upsert.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                int currentUserId = _currentUserDetails.CurentUserId;
                // A single UTC timestamp is captured once and passed to the batch, so every row
                // written in this call shares the same time.
                var now = DateTime.UtcNow;

                await _repo.UpsertDailySiteKpiCountBatch(
                    request.OrgId,
                    request.SiteId,
                    request.Items,
                    currentUserId,
                    now,
                    transaction
                );

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Daily Site KPI data updated successfully.";
            }
            catch (Exception ex)
            {
                // The null-conditional is needed because an exception thrown before the
                // transaction starts, for example in the organisation lookup, leaves transaction
                // null.
                transaction?.Rollback();
                LogError(ex, null,"UpdateDailySiteKpiDataAsync");
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Saves manually entered plant KPI values and scores each one against the rating
        /// thresholds of its config. Every write goes through one transaction, so a failure on any
        /// item discards all of them.
        /// </summary>
        public async Task<BaseResponse> UpdateManualPlantKpiValues(int orgId, List<PlantKpiManualLookupDTO> request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                if (request == null || !request.Any())
                {
                    response.Message = "Invalid KPI payload.";
                    return response;
                }

                _conn.Open();
                transaction = _conn.BeginTransaction();

                int currentUserId = _currentUserDetails.CurentUserId;

                // Duplicate lookup ids are removed so that the config query asks for each id only
                // once, even when several sites report the same KPI.
                var lookupIds = request
                    .Select(x => x.LookupId)
                    .Distinct()
                    .ToList();

                // The KPI master id is taken from the first item only, so all items are assumed to
                // belong to that master. Configs are looked up under this master alone.
                int kpiMasterId = request.First().KpiMasterId;

                // fetch configs ONCE
                var configs = await _repo.GetPlantKpiConfigsByMasterAndLookupIds(
                    orgId,
                    kpiMasterId,
                    lookupIds
                );

                foreach (var item in request)
                {
                    var config = configs.FirstOrDefault(x =>
                        x.PlantKpiMasterLookupId == item.LookupId);

                    // Items whose lookup id has no config under this organisation and master are
                    // skipped without error. The transaction still commits, even if every item was
                    // skipped.
                    if (config == null)
                        continue;

                    // The unit and the thresholds come from the stored config, not from the
                    // request, so the client cannot change how a value is scored.
                    decimal achievedRating = CalculatePlantAchievedRating(
                        config.Unit,
                        item.AchievedNumber,
                        config.Rating0,
                        config.Rating1,
                        config.Rating2,
                        config.Rating3,
                        config.Rating4,
                        config.Rating5
                    );

                    await _repo.UpdateSiteKpiManualValue(
                        orgId,
                        item.SiteId,
                        config.Id,
                        item.LookupId,
                        item.AchievedNumber,
                        achievedRating,
                        currentUserId,
                        transaction
                    );
                }

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Plant KPI values updated successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "UpdateManualPlantKpiValues");
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Maps a raw achieved number to a rating from 0 to 5 using the config thresholds. The
        /// comparison between r0 and r5 sets the direction: when r0 is greater than r5, lower
        /// numbers score better. Missing thresholds always give 0.
        /// </summary>
        private decimal CalculatePlantAchievedRating(
            string unit,
            int achievedNumber,
            int? r0,
            int? r1,
            int? r2,
            int? r3,
            int? r4,
            int? r5)
        {
            decimal achievedRating = 0;

            // A Binary unit scores either 0 or 5, and only r0 and r5 are used. For example, with
            // r0=0 and r5=1, an achieved value of 1 gives 5 and 0 gives 0. With r0=1 and r5=0, an
            // achieved value of 0 gives 5.
            if (unit == "Binary")
            {
                if (!r0.HasValue || !r5.HasValue)
                    achievedRating = 0;
                else if (r0 < r5)
                {
                    if (achievedNumber >= r5.Value) achievedRating = 5;
                    else achievedRating = 0;
                }
                else if (r0 > r5)
                {
                    if (achievedNumber <= r5.Value) achievedRating = 5;
                    else achievedRating = 0;
                }
                else
                    achievedRating = 0;
            }
            else
            {
                // A graded unit needs all six thresholds. If any one is null, the rating is 0.
                if (!r0.HasValue || !r1.HasValue || !r2.HasValue || !r3.HasValue || !r4.HasValue || !r5.HasValue)
                    achievedRating = 0;
                else if (r0 > r5)
                {
                    // Descending scale, where lower is better: the first threshold the number
                    // exceeds decides the rating. With r1..r5 set to 10,8,6,4,2, an achieved value
                    // of 5 is not above 10, 8 or 6 but is above 4, so it rates 3. A value of 2 or
                    // below rates 5.
                    if (achievedNumber > r1.Value) achievedRating = 0;
                    else if (achievedNumber > r2.Value) achievedRating = 1;
                    else if (achievedNumber > r3.Value) achievedRating = 2;
                    else if (achievedNumber > r4.Value) achievedRating = 3;
                    else if (achievedNumber > r5.Value) achievedRating = 4;
                    else achievedRating = 5;
                }
                else
                {
                    // Ascending scale, which also covers r0 equal to r5: the first threshold the
                    // number falls below decides the rating. With r1..r5 set to 2,4,6,8,10, a
                    // value of 7 falls below 8 first, so it rates 3. A value of 10 or more rates
                    // 5. Here r0 only sets the direction.
                    if (achievedNumber < r1.Value) achievedRating = 0;
                    else if (achievedNumber < r2.Value) achievedRating = 1;
                    else if (achievedNumber < r3.Value) achievedRating = 2;
                    else if (achievedNumber < r4.Value) achievedRating = 3;
                    else if (achievedNumber < r5.Value) achievedRating = 4;
                    else achievedRating = 5;
                }
            }

            return achievedRating;
        }

        // MONTHLY

        public async Task<BaseResponse> GetMonthlySiteKpiDataAsync(MonthlySiteKpiDataFilterDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var BLLOrgRepo = new OrganisationRepo(this._conn);
                var org = await BLLOrgRepo.GetOrgById(request.OrgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId"; response.Status = ResponseStatus.Error;
                    return response;
                }

                if (request.SiteIds == null || !request.SiteIds.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "SiteIds are required.";
                    return response;
                }

                if (request.KpiLookupIds == null || !request.KpiLookupIds.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "KpiLookupIds are required.";
                    return response;
                }

                if (request.FromMonth == DateTime.MinValue || request.ToMonth == DateTime.MinValue)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "FromDate and ToDate are required.";
                    return response;
                }

                // Both ends are cut back to the first day of their month, so the day and time of
                // the input are ignored. For example, the 17th of a month becomes the 1st of that
                // month.
                var fromMonth = new DateTime(request.FromMonth.Year, request.FromMonth.Month, 1);
                var toMonth = new DateTime(request.ToMonth.Year, request.ToMonth.Month, 1);

                if (fromMonth > toMonth)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "FromDate cannot be greater than ToDate.";
                    return response;
                }

                // Unknown lookup ids are dropped here. The filtered list replaces the request
                // list, so the KPIs in the response are only the valid ones, in the order the
                // repository returns them.
                var validKpiIds = _repo.GetValidKpiLookupIds(request.OrgId, request.KpiLookupIds);
                if (validKpiIds == null || !validKpiIds.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "No valid KPI Lookup Ids found.";
                    return response;
                }

                request.KpiLookupIds = validKpiIds;

                var rawData = _repo.GetMonthlySiteKpiData(
                    request.OrgId,
                    request.SiteIds,
                    request.KpiLookupIds,
                    fromMonth,
                    toMonth
                );

                var monthRange = new List<DateTime>();
                // The range includes both ends. A from-month and a to-month two months apart give
                // three entries.
                for (DateTime dt = fromMonth; dt <= toMonth; dt = dt.AddMonths(1))
                {
                    monthRange.Add(dt);
                }

                // The site header list holds only the sites that have data, deduplicated on id and
                // name and sorted by name. It does not set the order of the grid cells, which
                // follow request.SiteIds.
                var sites = rawData
                .Select(x => new { x.SiteId, x.SiteName })
                .Distinct()
                .Select(x => new MonthlySiteKpiSiteDTO
                {
                    SiteId = x.SiteId,
                    SiteName = x.SiteName
                })
                .OrderBy(x => x.SiteName)
                .ToList();

                // fallback if no KPI data found but sites exist
                if (!sites.Any())
                {
                    // When no data row exists at all, the site header is filled from the requested
                    // ids, so the client still gets names for the zero-filled grid.
                    sites = _repo.GetSitesByIds(request.SiteIds);
                }

                // Rows are grouped by KPI once, so each KPI reads only its own rows instead of
                // scanning the whole result set.
                var groupedData = rawData
                    .GroupBy(x => x.KpiLookupId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                var kpis = request.KpiLookupIds.Select(kpiId =>
                {
                    var kpiRecords = groupedData.ContainsKey(kpiId) ? groupedData[kpiId] : new List<MonthlySiteKpiFlatDTO>();
                    // The KPI name is read from its first data row. A valid KPI with no rows in
                    // the range therefore gets a null name.
                    var kpiName = kpiRecords.FirstOrDefault()?.KpiLookupName;

                    var months = monthRange.Select(month =>
                    {
                        var siteValues = request.SiteIds.Select(siteId =>
                        {
                            // Rows are matched by calendar date against the first day of each
                            // month. A row whose MonthDate is not the 1st of its month will not
                            // match, and that cell shows 0.
                            var matched = kpiRecords
                                .FirstOrDefault(x => x.SiteId == siteId && x.MonthDate.Date == month.Date);

                            return new MonthlySiteKpiSiteValueDTO
                            {
                                SiteId = siteId,
                                Count = TrimDecimal( matched?.Count ?? 0 )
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
                        KpiLookupName = kpiName,
                        TotalCount = TrimDecimal(
                            months.Sum(x => x.SiteValues.Sum(y => y.Count))
                        ),
                        Data = months
                    };
                }).ToList();

                response.Status = ResponseStatus.Success;
                response.Message = "Monthly Site KPI Data Fetched Successfully.";
                response.Data = new MonthlySiteKpiBatchResponseDTO
                {
                    OrgId = request.OrgId,
                    FromMonth = fromMonth,
                    ToMonth = toMonth,
                    Sites = sites,
                    Kpis = kpis
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetMonthlySiteKpiDataAsync");
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Removes trailing zeros from a decimal without changing its value. The G29 format writes
        /// the shortest exact form, and parsing it back keeps that scale, so 12.500 becomes 12.5
        /// and 4.00 becomes 4. The invariant culture on both sides keeps the decimal separator the
        /// same whatever the server locale.
        /// </summary>
        private decimal TrimDecimal(decimal value)
        {
            return decimal.Parse(
                value.ToString("G29", CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture
            );
        }

        /// <summary>
        /// The monthly counterpart of UpdateDailySiteKpiDataAsync, with the same validation,
        /// transaction and error handling. No site id is passed to the batch upsert, only the
        /// organisation and the items.
        /// </summary>
        public async Task<BaseResponse> UpdateMonthlySiteKpiDataAsync(MonthlySiteKpiUpdateDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                if (request == null || request.Items == null || !request.Items.Any())
                {
                    response.Message = "No valid KPI Lookup Ids found.";
                    return response;
                }

                var BllOrgRepo = new OrganisationRepo(this._conn);
                var org = await BllOrgRepo.GetOrgById(request.OrgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId"; response.Status = ResponseStatus.Error;
                    return response;
                }

                _conn.Open();
                transaction = _conn.BeginTransaction();

                int currentUserId = _currentUserDetails.CurentUserId;
                var now = DateTime.UtcNow;

                await _repo.UpsertMonthlySiteKpiCountBatch(
                    request.OrgId,
                    request.Items,
                    currentUserId,
                    now,
                    transaction
                );

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Monthly Site KPI data updated successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "UpdateMonthlySiteKpiDataAsync");
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Updates a user KPI master and replaces its configs, site assignments and role
        /// assignments with exactly what the request holds. The checks run in a fixed order: a
        /// positive master id, an existing organisation, non-null MasterConfigs, then an existing
        /// master.
        /// </summary>
        public async Task<BaseResponse> UpdateUserKpiMasterAsync(int orgId, int masterId, UserKpiMasterUpdateDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                if (masterId <= 0)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Invalid Master ID.";
                    return response;
                }

                var BLLOrgRepo = new OrganisationRepo(this._conn);
                var organisationDetails = await BLLOrgRepo.GetOrgById(orgId);
                if (organisationDetails == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // A null MasterConfigs is rejected, but an empty list is accepted. An empty list
                // deletes all existing configs and inserts none, which clears them.
                if (request.MasterConfigs == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "MasterConfigs are required.";
                    return response;
                }

                // 1. General Master update
                var masterExists = await _repo.CheckUserKpiMasterExists(orgId, masterId);
                if (!masterExists)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "KPI Master not found.";
                    return response;
                }

                var masterEntity = new UserKpiMasterDBO
                {
                    OrganisationId = orgId,
                    Title = request.MasterTitle,
                    Description = request.MasterDescription,
                    PlantKpiMasterId = request.PlantKpiMasterId
                };
                // The title, description and plant KPI mapping are written before the connection
                // is opened and before the transaction starts, and no transaction is passed to
                // this call.
                await _repo.UpdateUserKpiMasterPlantKpiMapping(masterId, orgId, masterEntity);

                _conn.Open();
                transaction = _conn.BeginTransaction();

                int currentUserId = _currentUserDetails.CurentUserId;
                var now = DateTime.UtcNow;

                // 2. Update UserKpiMasterConfig
                await _repo.DeleteUserKpiMasterConfig(masterId, orgId, transaction);

                if (request.MasterConfigs != null && request.MasterConfigs.Any())
                {
                    // Every new config row gets the same timestamp and user for both created and
                    // modified, because the old rows were deleted rather than edited.
                    var configEntities = request.MasterConfigs.Select(en => new UserKpiMasterConfigDBO
                    {
                        OrganisationId = orgId,
                        UserKpiMasterId = masterId,
                        UserKpiMasterLookupId = en.MasterLookupId,
                        ExpectedNumber = en.Value,
                        Unit = en.Unit,
                        CreatedOn = now,
                        CreatedBy = currentUserId,
                        ModifiedOn = now,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    }).ToList();

                    await _repo.CreateUserKpiMasterConfig(configEntities, transaction);
                }

                // 3. Update Sites Assignment
                await _repo.DeleteUserKpiMasterSites(masterId, orgId, transaction);

                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    var siteEntities = request.SiteIds.Select(siteId => new UserKpiMasterSitesDBO
                    {
                        KpiMasterId = masterId,
                        OrganisationId = orgId,
                        SiteId = siteId,
                        CreatedOn = now,
                        CreatedBy = currentUserId,
                        Status = RecordStatus.Active
                    }).ToList();

                    await _repo.MapUserKpiMasterSites(siteEntities, transaction);
                }

                // 4. Update Roles Assignment
                await _repo.DeleteUserKpiMasterRoles(masterId, orgId, transaction);

                if (request.RoleIds != null && request.RoleIds.Any())
                {
                    var roleEntities = request.RoleIds.Select(roleId => new UserKpiMasterRolesDBO
                    {
                        KpiMasterId = masterId,
                        OrganisationId = orgId,
                        RoleId = roleId,
                        CreatedOn = now,
                        CreatedBy = currentUserId,
                        Status = RecordStatus.Active
                    }).ToList();

                    await _repo.MapUserKpiMasterRoles(roleEntities, transaction);
                }

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "User KPI Master updated successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "UpdateUserKpiMasterAsync");
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }
    }
}

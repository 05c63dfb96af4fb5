/*
 * Dashboard report queries for one organisation, each returning its result wrapped in a
 * BaseResponse. The filtered reports follow the same path: validate the filter, resolve the sites
 * the current user may see, fetch flat rows through AsyncCacheHelper, then shape them into DTOs.
 * Site resolution has two rules: an empty site list means every accessible site, and any requested
 * site outside that set is refused with 403. The filter object is changed in place, since SiteIds
 * may be replaced and, for the incidents comparison, the dates are converted to UTC. The cache key
 * is built after those changes, so it reflects the values actually queried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Filters;

namespace IncidentReporter.API.BLL
{
    public partial class ReportsBLL : BaseBLL
    {
        /// <summary>
        /// Counts incidents per site and category. Unlike the other reports it needs both dates,
        /// since a null filter or any FromDate later than ToDate is rejected with 400.
        /// </summary>
        public async Task<BaseResponse> GetIncidentsComparisonBySites(int orgId, DashboardReportFilter filter)
        {
            // The response starts as Fail, so each exit path sets its own status.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Lifted comparison on nullable dates is false when either date is missing, so a
                // filter with one or no dates passes this check.
                if (filter == null || filter.FromDate > filter.ToDate)
                {
                    response.Message = "Invalid input Request";
                    response.HttpStatusCode = 400;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // One lookup serves both to fill in default sites and to check the sites the
                // caller asked for.
                var accessibleSites = new IncidentsRepo(_conn)
                    .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = accessibleSites;

                    // A user with no accessible sites gets a successful empty result rather than
                    // an error.
                    if (filter.SiteIds == null || !filter.SiteIds.Any())
                    {
                        response.Status = ResponseStatus.Success;
                        response.Data = new { PerSite = new List<IncidentsComparisonSiteDTO>() }; // no sites -> empty
                        return response;
                    }
                }
                else if (accessibleSites == null || filter.SiteIds.Except(accessibleSites).Any())
                {
                    // Except leaves requested sites outside the accessible set, e.g. requested
                    // {1,5} with accessible {1,2} leaves {5}, so the request is refused; a null
                    // accessible set refuses any explicit request.
                    response.Message = "Access denied to one or more requested sites.";
                    response.HttpStatusCode = 403;
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                // FindSystemTimeZoneById throws for an unknown id, which lands in the catch below
                // as a generic error.
                var orgTimeZone = TimeZoneInfo
                     .FindSystemTimeZoneById(new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId));

                // Must run before the cache key is built, so the key and the repository query both
                // use the converted UTC bounds.
                ApplyDateFilters(filter, orgTimeZone);

                var rows = await AsyncCacheHelper.GetOrSetAsync(
                   AsyncCacheHelper.BuildCacheKey(orgId, "IncidentsComparisonBySites", filter.SiteIds, filter.FromDate, filter.ToDate),
                   async () =>
                   {
                       // Runs only on a cache miss; the third argument, 15, is passed to
                       // GetOrSetAsync with every report here.
                       var result = await _repo.GetIncidentsComparisonRows(
                            orgId,
                            filter.SiteIds,
                            filter.FromDate,
                            filter.ToDate)
                            .ConfigureAwait(false);
                       return result;
                   },
                   15
               );

                // Group by site; project categories
                var data = rows
                    .GroupBy(r => new { r.SiteId, r.SiteName })
                    .Select(g => new IncidentsComparisonSiteDTO
                    {
                        SiteId = g.Key.SiteId,
                        SiteName = g.Key.SiteName,
                        DataCount = g.OrderBy(x => x.IncidentCategoryName)
                                     .Select(x => new IncidentCategoryCountDTO
                                     {
                                         IncidentCategoryId = x.IncidentCategoryId,
                                         IncidentCategoryName = x.IncidentCategoryName,
                                         Count = x.Count
                                     })
                                     .ToList()
                    })
                    .OrderBy(s => s.SiteName)
                    .ToList();

                // Sites are ordered by name, and each site's categories are ordered by category
                // name.
                response.Status = ResponseStatus.Success;
                response.Data = new { PerSite = data };
            }
            catch (Exception ex)
            {
                // The exception detail is logged only; the caller sees a fixed message.
                LogError(ex, null, "GetIncidentsComparisonBySites");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Counts inspections per site and status. The organisation must exist, a null filter
        /// becomes an empty one, and the dates are passed to the repository and cache key without
        /// time zone conversion.
        /// </summary>
        public async Task<BaseResponse> GetInspectionByStatusesAsync(int orgId, DashboardReportFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var org = await new OrganisationRepo(_connectionString).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.NotExist;
                    response.HttpStatusCode = 404;
                    return response;
                }

                if (filter == null)
                {
                    filter = new DashboardReportFilter();
                }
                
                // Date order is checked only when both dates are present; either may be omitted.
                if (filter.FromDate.HasValue && filter.ToDate.HasValue && filter.FromDate.Value > filter.ToDate.Value)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "FromDate cannot be greater than ToDate.";
                    return response;
                }


                // Same site rules as the incidents comparison: default to all accessible sites,
                // refuse any requested site outside them.
                var accessibleSites = new IncidentsRepo(_connectionString).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = accessibleSites;
                    if (filter.SiteIds == null || !filter.SiteIds.Any())
                    {
                        response.Status = ResponseStatus.Success;
                        response.Data = new { PerSite = new List<InspectionByStatusesSiteDTO>() }; // no sites -> empty
                        return response;
                    }
                }
                else if (accessibleSites == null || filter.SiteIds.Except(accessibleSites).Any())
                {
                    response.Message = "Access denied to one or more requested sites.";
                    response.HttpStatusCode = 403;
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                // Cache a FLAT list (rows). Keep key short & reuse builder.
                var rows = await AsyncCacheHelper.GetOrSetAsync(
                    AsyncCacheHelper.BuildCacheKey(orgId, "InspectionByStatuses", filter.SiteIds, filter.FromDate, filter.ToDate),
                    () => _repo.GetInspectionByStatusesRowsAsync(orgId, filter),
                    15
                );

                // Group in memory by site; project statuses
                var data = rows
                    .GroupBy(r => new { r.SiteId, r.SiteName })
                    .Select(g => new InspectionByStatusesSiteDTO
                    {
                        SiteId = g.Key.SiteId,
                        SiteName = g.Key.SiteName,
                        DataCount = g.OrderBy(x => x.InspectionStatusId)
                                     .Select(x => new InspectionStatusCountDTO
                                     {
                                         InspectionStatusId = x.InspectionStatusId,
                                         InspectionStatusName = x.InspectionStatusName,
                                         Count = x.Count
                                     })
                                     .ToList()
                    })
                    .OrderBy(s => s.SiteName)
                    .ToList();

                // Statuses within a site are ordered by status id. The result key here is Sites,
                // while the empty-result path above uses PerSite.
                response.Status = ResponseStatus.Success;
                response.Data = new { Sites = data };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetInspectionByStatusesAsync");
                // Here the raw exception message is returned to the caller.
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Returns days-since-incident data for the whole organisation, with no filter or site
        /// check.
        /// </summary>
        public async Task<BaseResponse> GetDaysSinceIncidentsReported(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var org = await new OrganisationRepo(_connectionString).GetOrgById(orgId);
                if (org == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.NotExist;
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The key holds only the org id and report name, so every user of the organisation
                // reads the same cached value.
                var daysSinceIncidentDto = await AsyncCacheHelper.GetOrSetAsync(AsyncCacheHelper.BuildCacheKey(orgId, "DaysSinceIncidentsReportedData"), async () =>
                {
                    var result = await _repo.GetDaysSinceIncidentsReportedAsync(orgId).ConfigureAwait(false);

                    return result;
                },
                15);

                // final data
                response.Data = new { Data = daysSinceIncidentDto };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetDaysSinceIncidentsReported");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Turns an inclusive range of local calendar days into UTC bounds in the organisation's
        /// zone. For example, the 10th to the 12th in a UTC+2 zone becomes 22:00 UTC on the 9th
        /// through 21:59:59.9999999 UTC on the 12th.
        /// </summary>
        private static void ApplyDateFilters(DashboardReportFilter filter, TimeZoneInfo orgTimeZone)
        {
            // If either date is missing, both are left exactly as given.
            if (!filter.FromDate.HasValue || !filter.ToDate.HasValue)
                return;
          
            // The Unspecified kind makes ConvertTimeToUtc read the value as wall-clock time in
            // orgTimeZone; a Local or Utc kind that does not match the zone makes it throw.
            var fromDayStart = DateTime.SpecifyKind(filter.FromDate.Value.Date, DateTimeKind.Unspecified);
       
            // Stepping back one tick from the next midnight gives the last instant of ToDate's
            // day, so that whole day is included.
            var toDayEnd = DateTime.SpecifyKind(filter.ToDate.Value.Date.AddDays(1).AddTicks(-1), DateTimeKind.Unspecified);

       
            filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(fromDayStart, orgTimeZone);
            filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(toDayEnd, orgTimeZone);
        }

        /// <summary>
        /// Gives permit-to-work totals per status across the resolved sites. It returns no per-site
        /// breakdown.
        /// </summary>
        public async Task<BaseResponse> GetPermitToWorkByStatusesAsync(int orgId,DashboardReportFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var org = await new OrganisationRepo(_connectionString).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.NotExist;
                    response.HttpStatusCode = 404;
                    return response;
                }

                if (filter == null)
                {
                    filter = new DashboardReportFilter();
                }

                if (filter.FromDate.HasValue && filter.ToDate.HasValue && filter.FromDate.Value > filter.ToDate.Value)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "FromDate cannot be greater than ToDate.";
                    return response;
                }

                var userAccessibleSites = new IncidentsRepo(_connectionString).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                // The access check runs before the default is applied, so only explicit site lists
                // can be refused.
                if (filter.SiteIds != null && filter.SiteIds.Any()
                    && (userAccessibleSites == null || filter.SiteIds.Except(userAccessibleSites).Any()))
                {
                    response.Message = "Access denied to one or more requested sites.";
                    response.HttpStatusCode = 403;
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {

                    filter.SiteIds = userAccessibleSites;
                    if (filter.SiteIds == null || !filter.SiteIds.Any())
                    {
                        response.Status = ResponseStatus.Success;
                        // The empty shape here uses PerSite, Totals and GrandTotal 0.
                        response.Data = new
                        {
                            PerSite = new List<PtwByStatusesSiteDTO>(),
                            Totals = new List<PtwStatusCountDTO>(),
                            GrandTotal = 0
                        };
                        return response;
                    }
                }

                // The organisation's own status list decides which statuses appear in the totals
                // and how they are named.
                var customStatuses = await _repo.GetPtwStatusNames(orgId);
                // StartWork and RequestAgain are left out of the reported statuses.
                var customStatus = customStatuses.Where(s => !(s.StatusId == (int)WorkPermitStatus.StartWork || s.StatusId == (int)WorkPermitStatus.RequestAgain)).OrderBy(s => s.StatusId);
                var customStatusToList = customStatus.ToList();

                // Cache a FLAT list (rows). Keep key short & reuse builder.
                var rows = await AsyncCacheHelper.GetOrSetAsync(
                    AsyncCacheHelper.BuildCacheKey(orgId, "PtwByStatuses", filter.SiteIds, filter.FromDate, filter.ToDate),
                    () => _repo.GetPermitToWorkByStatusesRowsAsync(orgId, filter),
                    15
                );


                // Build Totals across all sites using status names
                var totalsMap = rows
                    .GroupBy(r => r.PtwStatusId)
                    .ToDictionary(g => g.Key, g => g.Sum(x => x.Count));
                // Totals follow the status list, not the rows: a listed status with no rows gets
                // 0, and rows whose status is not listed are dropped. For example, status 3 with
                // counts 2 and 3 at two sites totals 5. The past-tense name is used unless it is
                // blank.
                var totals = customStatusToList
                    .OrderBy(s => s.StatusId)
                    .Select(sn => new PtwStatusCountDTO
                    {
                        PtwStatusId = sn.StatusId,
                        PtwStatusName = String.IsNullOrWhiteSpace(sn.PastTenseName) ? sn.PresentTenseName : sn.PastTenseName,
                        Count = totalsMap.ContainsKey(sn.StatusId) ? totalsMap[sn.StatusId] : 0
                    })
                    .ToList();

                // The grand total sums only the listed statuses, so excluded statuses never add to
                // it.
                int grandTotal = 0;
                foreach (var t in totals)
                {
                    grandTotal += t.Count;
                }

                response.Status = ResponseStatus.Success;
                // Sites is always null on this path; callers get only the totals.
                response.Data = new
                {
                    Sites = (List<PtwByStatusesSiteDTO>)null,
                    Totals = totals,
                    GrandTotal = grandTotal

                };
            }
            catch (Exception ex)
            {
                // As in the inspection report, the exception message goes back to the caller.
                LogError(ex, null, "GetPermitToWorkByStatusesAsync");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

    }
}

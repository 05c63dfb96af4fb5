/*
 * Builds the report data sent back to callers: per-user fieldstaff statistics over a month and
 * year range, and dashboard data for safety alerts and incidents per month and category, safety
 * alerts per site and division, inspections completed by site, and days since safety alerts were
 * reported. Most public methods check the organisation or filter, read rows through `_repo` or a
 * repository built from `_connectionString`, and wrap the result in a BaseResponse. Exceptions are
 * logged through LogError and become an Error status instead of being rethrown. Fieldstaff
 * requests go from GetFieldstaffStatsReport to ProcessReport, then to a single-user or multi-user
 * handler that changes the rows in place with ProcessIncidentReports and
 * CalculateAvgResolutionTime. Dashboard reads go through AsyncCacheHelper.GetOrSetAsync with 15
 * minutes to live and a key built from the org id, a report name and filter values.
 */
using NLog;
using System;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Filters;
using Newtonsoft.Json;
using System.Net;
using System.Collections.Generic;
using System.Web.SessionState;
using System.Web;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class ReportsBLL : BaseBLL
    {
        /// <summary>
        /// Yields each calendar day from startDate to endDate inclusive, with the time of day
        /// dropped, so an evening start and an early-morning end two days later give three dates.
        /// An endDate before startDate yields nothing. Because this is an iterator, the loop only
        /// runs when the sequence is enumerated.
        /// </summary>
        private IEnumerable<DateTime> GetDates(DateTime startDate, DateTime endDate)
        {
            startDate = startDate.Date;
            endDate = endDate.Date;
            for (DateTime date = startDate.Date; date.Date <= endDate.Date; date = date.AddDays(1)) yield return date;
        }

        /// <summary>
        /// reportType 1 reports the single user in the filter, 2 reports every user found for the
        /// filter keyed by user id, and 3 does the same keyed by user name. Any other type returns
        /// at once with Status still Success and only a message in Data. A missing organisation
        /// returns Fail with ORGANISATION_NOT_FOUND.
        /// </summary>
        public async System.Threading.Tasks.Task<BaseResponse> GetFieldstaffStatsReport(int orgId, int reportType, FieldstaffStatsFilter fieldstaffStats)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                if (reportType != 1 && reportType != 2 && reportType != 3)
                {
                    response.Data = new { message = "Invalid report type." };
                    return response;
                }
                OrganisationRepo OrganisationRepo = new OrganisationRepo(_connectionString);
                OrganisationDBO organisation = await OrganisationRepo.GetOrgById(orgId);

                if (organisation is null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.ORGANISATION_NOT_FOUND;
                    return response;

                }
                // Filled in place by the handlers that ProcessReport calls. It is still returned
                // when validation fails, so the caller then gets an empty FieldStaffStatsReports
                // next to the message.
                Dictionary<string, List<FieldstaffReportDBO>> fieldstaffStatsReport = new Dictionary<string, List<FieldstaffReportDBO>>();
                Dictionary<string, int> months = new Dictionary<string, int>
                {
                    { "january", 1 },
                    { "february", 2 },
                    { "march", 3 },
                    { "april", 4 },
                    { "may", 5 },
                    { "june", 6 },
                    { "july", 7 },
                    { "august", 8 },
                    { "september", 9 },
                    { "october", 10 },
                    { "november", 11 },
                    { "december", 12 }
                };

                // Only the years are compared with the current UTC year, and month names are
                // matched after lower-casing, so "MARCH" is accepted. A later month of the current
                // year passes, and nothing here checks that the start comes before the end.
                int currentYear = DateTime.UtcNow.Year;
                if (months.ContainsKey(fieldstaffStats.StartMonth?.ToLower()) &&
                    months.ContainsKey(fieldstaffStats.EndMonth?.ToLower()) &&
                    fieldstaffStats.StartYear <= currentYear &&
                    fieldstaffStats.EndYear <= currentYear)
                {
                    ProcessReport(orgId, reportType, fieldstaffStats, fieldstaffStatsReport, response);
                }
                else
                {
                    // Picks the message by re-testing the months. If both are known names, the
                    // year test must have failed, so the future-date text is used. Otherwise the
                    // month text is used: StartMonth "March" with EndMonth "Jun" gives "Please
                    // Enter valid Month".
                    response.Message = months.ContainsKey(fieldstaffStats.StartMonth.ToLower()) && months.ContainsKey(fieldstaffStats.EndMonth.ToLower())
                        ? "The report cannot be calculated for a future dates, Please enter valid start/end year"
                        : "Please Enter valid Month";
                }
                // Status is set to Success even after a validation message, so callers must read
                // Message to see that the request was rejected. Handler messages such as "No
                // reports found" also travel with a Success status.
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {

                    FieldStaffStatsReports = fieldstaffStatsReport
                };
            }
            catch (Exception ex)
            {
                // Repository, parsing and indexing failures in the handlers all end here. Data is
                // not set on this path.
                LogError(ex, null, nameof(GetFieldstaffStatsReport));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Passes response on so the handlers can set Message when the repository returns null.
        /// GetFieldstaffStatsReport has already rejected types other than 1 to 3, so no other
        /// branch is needed.
        /// </summary>
        private void ProcessReport(int orgId, int reportType, FieldstaffStatsFilter fieldstaffStats, Dictionary<string, List<FieldstaffReportDBO>> fieldstaffStatsReport, BaseResponse response)
        {
            if (reportType == 1)
            {
                ProcessSingleFieldStaffReport(orgId, fieldstaffStats, fieldstaffStatsReport, ref response);
            }
            else if (reportType == 2 || reportType == 3)
            {
                ProcessMultiFieldStaffReports(orgId, reportType, fieldstaffStats, fieldstaffStatsReport, ref response);
            }
        }

        private void ProcessSingleFieldStaffReport(int orgId, FieldstaffStatsFilter fieldstaffStats, Dictionary<string, List<FieldstaffReportDBO>> fieldstaffStatsReport, ref BaseResponse response)
        {
            // Reads the rows for the user whose id is in fieldstaffStats.UserId, limited by the
            // rest of the filter.
            List<FieldstaffReportDBO> reports = _repo.GetFieldstaffStatsByOrgIdUserId(orgId, fieldstaffStats);
            // A null list stops here with a message. An empty list passes through, and nothing is
            // added to the dictionary for it.
            if (reports == null)
            {
                response.Message = "No reports found";
                return;
            }

            // Both calls change the rows in place. The first turns IncidentsListStr into
            // IncidentsList and sets the total and open counts.
            ProcessIncidentReports(reports);
            CalculateAvgResolutionTime(reports);

            if (reports.Count > 0)
            {
                // Adds a single entry to a dictionary created for this request, so the key cannot
                // already exist.
                fieldstaffStatsReport.Add(fieldstaffStats.UserId.ToString(), reports);
            }
        }

        private void ProcessMultiFieldStaffReports(int orgId, int reportType, FieldstaffStatsFilter fieldstaffStats, Dictionary<string, List<FieldstaffReportDBO>> fieldstaffStatsReport, ref BaseResponse response)
        {
            // Gets the user ids that fall within the filter. A null list ends the handler with a
            // message and an empty dictionary.
            List<int> userIds = _repo.GetUserIdsOfInicidentStatReport(orgId, fieldstaffStats);
            if (userIds == null)
            {
                response.Message = "No User found for given userId";
                return;
            }

            foreach (var userId in userIds)
            {
                // Overwrites UserId on the caller's filter object so that the single-user query
                // returns rows for this user. After the loop the filter holds the last user's id.
                fieldstaffStats.UserId = userId;
                List<FieldstaffReportDBO> reports = _repo.GetFieldstaffStatsByOrgIdUserId(orgId, fieldstaffStats);
                ProcessIncidentReports(reports);

                if (reportType == 2)
                {
                    // Each user's rows get their averages before being added under that user's
                    // key.
                    CalculateAvgResolutionTime(reports);
                    // Report type 2 keys each user's rows by the user id as a string. Type 3 keys
                    // them by the user name taken from the first row instead, with " (user id)"
                    // added when an earlier user has the same name.
                    fieldstaffStatsReport.Add(userId.ToString(), reports);
                }
                else if (reportType == 3)
                {
                    // The name comes from the user's first row. If a user has no rows, this index
                    // throws, and the request ends in the catch of GetFieldstaffStatsReport with
                    // an Error status.
                    string userName = reports[0].UserName;
                    CalculateAvgResolutionTime(reports);
                    // When users 7 and 12 are both named "Sam Lee", the keys become "Sam Lee" and
                    // "Sam Lee (12)". Ids differ between users, so a third user with that name
                    // also gets a distinct key.
                    if (fieldstaffStatsReport.ContainsKey(userName))
                    {
                        userName = $"{userName} ({userId})";
                    }
                    fieldstaffStatsReport.Add(userName, reports);
                }
            }
        }

        /// <summary>
        /// Parses each row's comma-separated incident ids. "4,9,15" becomes [4, 9, 15] with
        /// TotalIncidentsCount 3, and with TotalResolvedIncidents 1 the OpenIncidentCount is 2. A
        /// null or blank string gives an empty list and a count of 0. A piece that is not an
        /// integer, such as the empty piece in "4,,9", makes int.Parse throw.
        /// </summary>
        private void ProcessIncidentReports(List<FieldstaffReportDBO> reports)
        {
            foreach (var report in reports)
            {
                var incidentsListStr = report.IncidentsListStr;
                report.IncidentsList = !string.IsNullOrWhiteSpace(incidentsListStr)
                    ? new List<int>(Array.ConvertAll(incidentsListStr.Split(new[] { ',' }), int.Parse))
                    : new List<int>();
                // The raw string is cleared once parsed, so the row carries the ids only as
                // IncidentsList.
                report.IncidentsListStr = null;
                report.TotalIncidentsCount = report.IncidentsList.Count;
                // Reading .Value throws InvalidOperationException when TotalResolvedIncidents is
                // null.
                report.OpenIncidentCount = report.TotalIncidentsCount - report.TotalResolvedIncidents.Value;
            }
        }

        /// <summary>
        /// Gives the resolution time per resolved incident, rounded up: 10 days over 4 incidents is
        /// 2.5, which becomes 3. A null or zero TotalResolvedIncidents makes the lifted comparison
        /// false, so the result is 0 and no division happens.
        /// </summary>
        private void CalculateAvgResolutionTime(List<FieldstaffReportDBO> reports)
        {
            foreach (var report in reports)
            {
                report.AvgResolutionTime = report.TotalResolvedIncidents > 0
                    ? Convert.ToInt32(Math.Ceiling((double)report.TotalResolvedDays.Value / report.TotalResolvedIncidents.Value))
                    : 0;
            }
        }

        public void LogWebHookPayload(object webHookPayload)
        {
            try
            {
                // Serialization failures are logged and not passed on to the caller.
                var jsonData = JsonConvert.SerializeObject(webHookPayload);
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(LogWebHookPayload));
            }
        }

        /// <summary>
        /// Returns one entry per calendar month from FromDate to ToDate, each listing every safety
        /// alert category of the organisation with its count. Months or categories with no data get
        /// 0.
        /// </summary>
        public async Task<BaseResponse> GetSafetyAlertsByMonth(int orgId, DashboardReportFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                List<object> result = new List<object>();

                OrganisationRepo organisationRepo = new OrganisationRepo(_connectionString);
                var organisation = await organisationRepo.GetOrgById(orgId);
                // The 404 code and message are set, but Status stays Success from the constructor.
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;

                    return response;
                }


                // Validate date range
                if (filter.FromDate > filter.ToDate)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "FromDate cannot be greater than ToDate.";
                    return response;
                }

                // If either date is null, the comparison above is false, .Value then throws, and
                // the catch returns an Error response.
                var fromDate = filter.FromDate.Value.Date;
                var toDate = filter.ToDate.Value.Date;

                // The key uses the filter dates with their time of day, while the month range
                // below uses only the dates. It also includes SiteIds, which the cached query
                // receives through filter.
                string cacheKey = AsyncCacheHelper.BuildCacheKey(orgId, "SafetyAlertsByMonth", filter.SiteIds, filter.FromDate, filter.ToDate);

                // Categories are not cached, so they are read on every call.
                List<SafetyAlertCategoryDBO> categories = await _repo.GetAllSafetyAlertCategoriesAsync(orgId);

                // cache this data with some expiry to reduce frequent calls to the database & improve performance
                List<SafetyAlertCategoryMonthResult> counts = await AsyncCacheHelper.GetOrSetAsync(cacheKey, () 
                    => _repo.GetSafetyAlertCountsByMonth(orgId, filter), 15);

                // Counts months inclusively. From a November to the following February gives 1*12
                // + 2 - 11 + 1 = 4, covering Nov, Dec, Jan and Feb.
                int totalMonths = (toDate.Year - fromDate.Year) * 12 + toDate.Month - fromDate.Month + 1;

                // Each month starts on its 1st, so AddMonths never clips a day. The label uses
                // "MMM yyyy" in the current culture. Each cell scans the whole counts list,
                // matching on year, month and category id, and falls back to 0.
                result = Enumerable.Range(0, totalMonths)
                    .Select(offset => new DateTime(fromDate.Year, fromDate.Month, 1).AddMonths(offset))
                    .ToList()
                    .Select(monthDate => new
                    {
                        date = monthDate.ToString("MMM yyyy"),
                        categories = categories.Select(cat => new
                        {
                            id = cat.TicketCategoryId,
                            name = cat.TicketCategoryName,
                            count = counts.FirstOrDefault(c => c.YearNum == monthDate.Year && c.MonthNum == monthDate.Month && c.SafetyAlertCategoryId == cat.TicketCategoryId)?.Count ?? 0
                        }).ToList()
                    })?.Cast<object>()?.ToList();

                response.Data = new { safetyAlertsByMonth = result };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetSafetyAlertsByMonth));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Compares safety alert counts across sites, with one entry per division inside each site.
        /// A null filter returns Error with a 404 code and no lookup of the organisation.
        /// </summary>
        public async Task<BaseResponse> GetSafetyAlertSitesData(int orgId, DashboardReportFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // Step 1: Validation
                if (filter == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid filter or OrgId.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // Step 2: Site resolution
                var siteIds = filter.SiteIds != null && filter.SiteIds.Any()
                    ? filter.SiteIds
                    : new IncidentsRepo(_connectionString).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                // Step 3: Date defaults
                DateTime toDate = filter.ToDate ?? DateTime.UtcNow;
                // With no dates given, the range is the 30 days before the current UTC time. With
                // only ToDate given, it is the 30 days before ToDate.
                DateTime fromDate = filter.FromDate ?? toDate.AddDays(-30);

                // Step 4: Cache & Query
                string cacheKey = AsyncCacheHelper.BuildCacheKey(orgId, "SafetyAlertSiteComparison", siteIds, toDate, fromDate);

                // Only sites in the resolved siteIds are listed, either the filter's ids or the
                // ones the current user can access.
                var sites = new IncidentsRepo(_connectionString).GetIncidentSitesForOrg(orgId, siteIds);
                List<DivisionDBO> divisions = await new DivisionsRepo(_connectionString).GetAllDivisionsDataAsync(orgId);
                // All division ids of the organisation go to the count query. A division with a
                // null Id makes .Value throw, which ends in the catch.
                var divisionIds = divisions.Select(d => d.Id.Value).ToList();

                // cache this data with some expiry to reduce frequent calls to the database & improve performance
                var counts = await AsyncCacheHelper.GetOrSetAsync(cacheKey, async () =>
                   await _repo.GetSafetyAlertSitesComparison(orgId, siteIds, divisionIds, fromDate, toDate), 15);

                // Step 5: Projection
                var siteData = sites.Select(site => new
                {
                    siteId = site.Id,
                    siteName = site.LocationName,
                    divisions = divisions.Select(div => new
                    {
                        divisionId = div.Id,
                        divisionName = div.DivisionName,
                        safetyAlerts = counts.FirstOrDefault(c => c.SiteId == site.Id && c.TicketCategoryId == div.Id)?.Count ?? 0
                    }).ToList()
                }).ToList()?.Cast<object>()?.ToList();

                response.Data = new { safetyAlertSites = siteData };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetSafetyAlertSitesData));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Works the same way as GetSafetyAlertsByMonth, but for incident categories: same
        /// validation, month range and zero-filled cells. It caches under its own report name.
        /// </summary>
        public async Task<BaseResponse> GetIncidentsByMonth(int orgId, DashboardReportFilter filter)
        {

            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                List<object> result = new List<object>();

                OrganisationRepo organisationRepo = new OrganisationRepo(_connectionString);
                var organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;

                    return response;
                }


                // Validate date range
                if (filter.FromDate > filter.ToDate)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "FromDate cannot be greater than ToDate.";
                    return response;
                }

                var fromDate = filter.FromDate.Value.Date;
                var toDate = filter.ToDate.Value.Date;

                // As in the safety alert version, the key takes the raw filter dates and the site
                // ids.
                string cacheKey = AsyncCacheHelper.BuildCacheKey(orgId, "IncidentsByMonth", filter.SiteIds, filter.FromDate, filter.ToDate);

                List<IncidentMangementCategoryDBO> categories = await _repo.GetAllIncidentCategoriesAsync(orgId);

                // cache this data with some expiry to reduce frequent calls to the database & improve performance
                List<IncidentCategoryMonthResult> counts = await AsyncCacheHelper.GetOrSetAsync(cacheKey, ()
                    => _repo.GetIncidentCountsByMonth(orgId, filter), 15);

                int totalMonths = (toDate.Year - fromDate.Year) * 12 + toDate.Month - fromDate.Month + 1;

                result = Enumerable.Range(0, totalMonths)
                    .Select(offset => new DateTime(fromDate.Year, fromDate.Month, 1).AddMonths(offset))
                    .ToList()
                    .Select(monthDate => new
                    {
                        date = monthDate.ToString("MMM yyyy"),
                        categories = categories.Select(cat => new
                        {
                            id = cat.Id,
                            name = cat.CategoryName,
                            count = counts.FirstOrDefault(c => c.YearNum == monthDate.Year && c.MonthNum == monthDate.Month && c.IncidentCategoryId == cat.Id)?.Count ?? 0
                        }).ToList()
                    })?.Cast<object>()?.ToList();

                response.Data = new { incidentsByMonth = result };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetIncidentsByMonth));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Returns the repository's result for the filter unchanged apart from caching. When both
        /// dates are given, ToDate must be strictly later, so equal dates are rejected. A missing
        /// date skips this check and is passed to the repository as it is.
        /// </summary>
        public async Task<BaseResponse> GetInspectionsCompletedBySites(int orgId, DashboardReportFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);

            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_connectionString);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);

                // Validate organisation existence
                if (organisation is null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.ORGANISATION_NOT_FOUND;
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // Validate date parameters
                if (filter.FromDate.HasValue && filter.ToDate.HasValue &&
                    filter.ToDate.Value <= filter.FromDate.Value)
                {
                    response.Message = "ToDate must be greater than FromDate.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Cached result using a unified key builder
                var inspectionsCompletedBySites = await AsyncCacheHelper.GetOrSetAsync(
                    cacheKey: AsyncCacheHelper.BuildCacheKey(orgId, "InspectionsCompletedBySites", filter.SiteIds, filter.FromDate, filter.ToDate),
                    fetchFunction: async () =>
                    {
                        var result = await _repo.GetInspectionsCompletedBySitesAsync(orgId, filter)
                                                .ConfigureAwait(false);
                        return result;
                    },
                    ttlMinutes: 15
                );

                response.Data = new { inspectionsCompletedBySites = inspectionsCompletedBySites };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetInspectionsCompletedBySites));
                // The exception's own message is returned here, in place of the generic text the
                // other methods use.
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Takes no filter, so one cache entry per organisation serves every caller for 15 minutes.
        /// The key holds only the org id and the report name.
        /// </summary>
        public async Task<BaseResponse> GetDaysSinceSafetyAlertsReported(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_connectionString);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);
                // Check if the organisation exists
                if (organisation == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.ORGANISATION_NOT_FOUND;
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;

                    return response;
                }

                List<DaysSinceSafetyAlertDTO> daysSinceSafetyAlerts = await AsyncCacheHelper.GetOrSetAsync(
                    cacheKey: AsyncCacheHelper.BuildCacheKey(orgId, "DaysSinceSafetyAlertsReportedData"),
                    fetchFunction: async () =>
                    {
                        var result = await _repo.GetDaysSinceSafetyAlertsReportedAsync(orgId)
                                                .ConfigureAwait(false);
                        return result;
                    },
                    ttlMinutes: 15
                );

                response.Data = new { daysSinceSafetyAlerts = daysSinceSafetyAlerts };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetDaysSinceSafetyAlertsReported));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
    }
}

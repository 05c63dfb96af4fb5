/*
 * Serves the organisation dashboards (create, rename, replace checks, soft delete, list, fetch)
 * and several report queries (heat map, user counts, organisation stats, category counts, daily
 * incident counts) as BaseResponse results. Most methods start from a Success response, validate
 * input and return early with a status, message and HTTP code, then call ReportsRepo or another
 * repository built from the stored connection string, and turn any exception into a logged,
 * generic error. Every method acts on behalf of the user held in _currentUserDetails: its id fills
 * audit columns and drives site lookups, and its owned organisations gate some reports. Several
 * report methods change the caller's filter object in place, filling in locations, converting
 * dates to UTC or replacing division ids, before it reaches the repository. The count methods ask
 * GetEnableSafetyAlertV2FlagAsync whether to query Safety Alert data or ordinary incident data.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using Newtonsoft.Json;
using NLog;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Helpers;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class ReportsBLL : BaseBLL
    {
        /// <summary>
        /// Created once per instance in the constructor and shared by every method for dashboard
        /// and report queries.
        /// </summary>
        private IncidentReporter.DAL.Repositories.ReportsRepo _repo;
        /// <summary>
        /// Supplies CurentUserId for audit columns and site lookups, and OwnedOrgs for the
        /// organisation checks in the heat map, user count and incident count reports.
        /// </summary>
        private IncidentReporter.API.Models.RequestParams _currentUserDetails;
        /// <summary>
        /// Kept so each method can build its own short-lived repositories, such as
        /// OrganisationRepo, IncidentsRepo and DivisionsRepo.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Built once in the constructor and not opened here; it is handed to OrganisationRepo and
        /// TaltetorRepo for time zone and page flag lookups.
        /// </summary>
        private MySqlConnection _conn;
        /// <summary>
        /// Also used by GetCategoryName to warn when a category id has no name.
        /// </summary>
        private Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private Logger _webHookLogger = NLog.LogManager.GetLogger("WebHookLogger");

        /// <summary>
        /// One instance is bound to one connection string and one user, so it must be built per
        /// request user for the audit and access values to be right.
        /// </summary>
        public ReportsBLL(string connectionString, IncidentReporter.API.Models.RequestParams currentUserDetails)
        {
            _repo = new IncidentReporter.DAL.Repositories.ReportsRepo(connectionString);
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
        }

        #region CreateDashboard
        /// <summary>
        /// The name is checked for presence and uniqueness before anything is written, then the
        /// dashboard row is inserted and, if Checks were sent, a checks row is stored against the
        /// new id.
        /// </summary>
        public BaseResponse CreateDashboard(int orgId, DashboardRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Name))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Dashboard name is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // A duplicate name returns 400 before any insert, so no partial dashboard is left
                // behind.
                if (_repo.DashboardNameExists(orgId, request.Name))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "A dashboard with this name already exists for the organization.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                var dashboard = new DashboardDbo
                {
                    OrganisationId = orgId,
                    Name = request.Name,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId
                };

                // The new id is needed by the checks row below, so the insert must come first.
                int dashboardId = _repo.CreateDashboard(dashboard);

                if (request.Checks != null)
                {
                    string checksJson = null;
                    // Checks end up as JSON text: a non-blank string is stored exactly as sent,
                    // while any other value is serialized. A string of spaces is serialized to a
                    // quoted JSON string, which is not blank, so it is still stored.
                    if (request.Checks is string checksStr && !string.IsNullOrWhiteSpace(checksStr))
                    {
                        checksJson = checksStr;
                    }
                    else
                    {
                        checksJson = Newtonsoft.Json.JsonConvert.SerializeObject(request.Checks);
                    }

                    if (!string.IsNullOrWhiteSpace(checksJson))
                    {
                        var dashboardChecks = new DashboardChecksDbo
                        {
                            DashboardId = dashboardId,
                            OrganisationId = orgId,
                            Checks = checksJson,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            ModifiedBy = _currentUserDetails.CurentUserId
                        };
                        // The same repository call is used by UpdateDashboard, keyed by dashboard
                        // id and organisation id.
                        _repo.InsertOrUpdateDashboardChecks(dashboardChecks);
                    }
                }

                // The caller receives an anonymous object whose only member is DashboardID.
                response.Data = new { DashboardID = dashboardId };
            }
            catch (Exception ex)
            {
                // The exception text goes to the log only; the caller sees Status Error with a
                // generic message, and HttpStatusCode is not set here.
                LogError(ex, null, "CreateDashboard");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        #endregion

        #region UpdateDashboard
        /// <summary>
        /// Partial update: a null Checks leaves the checks unchanged and a blank Name leaves the
        /// name unchanged, so a request carrying neither still succeeds and changes nothing.
        /// </summary>
        public BaseResponse UpdateDashboard(int orgId, int dashboardId, DashboardRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Request is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // The lookup is scoped by orgId, so a dashboard id from another organisation gives
                // 404 just like a missing one.
                var existing = _repo.GetDashboardById(orgId, dashboardId);
                if (existing == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Dashboard not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Checks are saved before the new name is validated, so a request whose name
                // clashes still has its checks stored even though the response is 400.
                if (request.Checks != null)
                {
                    string checksJson = null;
                    if (request.Checks is string checksStr && !string.IsNullOrWhiteSpace(checksStr))
                    {
                        checksJson = checksStr;
                    }
                    else
                    {
                        checksJson = Newtonsoft.Json.JsonConvert.SerializeObject(request.Checks);
                    }

                    if (!string.IsNullOrWhiteSpace(checksJson))
                    {
                        var dashboardChecks = new DashboardChecksDbo
                        {
                            DashboardId = dashboardId,
                            OrganisationId = orgId,
                            Checks = checksJson,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            ModifiedBy = _currentUserDetails.CurentUserId
                        };
                        _repo.InsertOrUpdateDashboardChecks(dashboardChecks);
                    }
                }

                if (!string.IsNullOrWhiteSpace(request.Name))
                {
                    // The dashboard's own id is excluded, so resending its current name is not
                    // treated as a clash.
                    if (_repo.DashboardNameExistsExcludingId(orgId, request.Name, dashboardId))
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "A dashboard with this name already exists for the organization.";
                        response.HttpStatusCode = 400;
                        return response;
                    }
                    // ModifiedBy is set to the current user for the rename.
                    _repo.UpdateDashboardName(orgId, dashboardId, request.Name, _currentUserDetails.CurentUserId);
                }

                response.Data = new { DashboardID = dashboardId };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateDashboard");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        #endregion

        #region DeleteDashboard
        public BaseResponse DeleteDashboard(int orgId, int dashboardId)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // As in UpdateDashboard, the existence check is scoped to the organisation.
                var existing = _repo.GetDashboardById(orgId, dashboardId);
                if (existing == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Dashboard not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The value returned to the caller is whatever the repository returns from the
                // soft delete, not the dashboardId argument.
                int insertedId = _repo.SoftDeleteDashboard(orgId, dashboardId, _currentUserDetails.CurentUserId);
                response.Data = new { DashboardId = insertedId };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "DeleteDashboard");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        #endregion

        #region GetDashboards
        public BaseResponse GetDashboards(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // No organisation existence check is made; the repository result is passed through
                // unchanged.
                var dashboards = _repo.GetDashboardsByOrgId(orgId);
                response.Data = new BaseResponseData
                {
                    Dashboards = dashboards
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetDashboards");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        #endregion

        #region GetDashboardById
        public BaseResponse GetDashboardById(int orgId, int dashboardId)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var dashboard = _repo.GetDashboardById(orgId, dashboardId);
                if (dashboard == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Dashboard not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // A dashboard with no checks row yields Checks as null rather than a failure;
                // otherwise the stored JSON text is returned as is.
                var checks = _repo.GetDashboardChecks(orgId, dashboardId);
                response.Data = new
                {
                    Dashboard = dashboard,
                    Checks = checks?.Checks
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetDashboardById");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        #endregion
        /// <summary>
        /// Returns incident points for the organisation together with the map zoom and centre
        /// stored on the organisation record.
        /// </summary>
        public async Task<BaseResponse> GetHeatMapData(ReportsFilter reportsFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                if (reportsFilter == null)
                {
                    response.Data = new { Error = "Reports filter is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }

                // This and the access check below return early with Status still Success; only
                // Data or ErrorCode carry the reason.
                if (reportsFilter.OrgId <= 0)
                {
                    response.Data = new { Message = "OrganisationId is required and must be greater than 0." };
                    return response;
                }

                // Access requires the filter's organisation to be among the user's owned
                // organisations.
                if (_currentUserDetails.OwnedOrgs == null || !_currentUserDetails.OwnedOrgs.Contains(reportsFilter.OrgId))
                {
                    response.ErrorCode = ErrorCode.ACCESS_DENIED_FOR_ORGANISATION;
                    return response;
                }

                // A null or empty location list is replaced on the caller's filter with every site
                // the user can access.
                if (reportsFilter.LocationId == null || !reportsFilter.LocationId.Any())
                {
                    reportsFilter.LocationId = new IncidentsRepo(_connectionString).GetUserAccessibleSites(reportsFilter.OrgId, _currentUserDetails.CurentUserId);
                }

                var data = _repo.GetHeatMapData(reportsFilter.OrgId, reportsFilter.DivId, reportsFilter.LocationId);
                Heatmap heatmap = new Heatmap()
                {
                    Incidents = data
                };

                // The organisation is read after the incident query; if it is not found, reading
                // ZoomLevel throws and the catch returns the generic error.
                var org = await new OrganisationRepo(_connectionString).GetOrgById(reportsFilter.OrgId);
                heatmap.ZoomLevel = org.ZoomLevel;
                // Center is set only when CenterText is non-blank; otherwise the heatmap keeps its
                // default centre.
                if (!string.IsNullOrWhiteSpace(org.CenterText))
                {
                    heatmap.Center = Utils.ConvertTextToPoint(org.CenterText);
                }
                response.Data = new BaseResponseData { Heatmap = heatmap };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetHeatMapData");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
        /// <summary>
        /// One repository call covers all of the user's owned organisations.
        /// </summary>
        public BaseResponse GetUserCounts()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // Only a null list is rejected; an empty list is passed on to the repository.
                if (_currentUserDetails.OwnedOrgs == null)
                {
                    response.Message = "User has no owned organizations.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Fetch user count data
                var counts = _repo.GetUserCounts(_currentUserDetails.OwnedOrgs);
                // Populate the response model
                response.Data = new BaseResponseData { UserCounts = counts };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetUserCounts");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The filter is filled in and flagged before the stats query, so the repository sees the
        /// organisation's locations and the Safety Alert setting.
        /// </summary>
        public async Task<BaseResponse> GetOrganisationStatsAsync(int OrgId, DashboardCountFilter dashboardCountFilter)
        {
            List<OrganisationCountsDBO> data = null;
            BaseResponse response = new BaseResponse(ResponseStatus.Success);

            try
            {
                if (dashboardCountFilter == null)
                {
                    response.Message = "Filter parameter missing";
                    response.HttpStatusCode = 400;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var incidentRepo = new IncidentsRepo(_connectionString);
                // use the organisation's locations in case of empty location id
                if (dashboardCountFilter.IncidentLocationId == null)
                {
                    // Only null triggers the fallback, so an empty list is kept as sent. The
                    // fallback is every location of the organisation, not only the user-accessible
                    // sites used by other reports.
                    dashboardCountFilter.IncidentLocationId = incidentRepo.GetLocationIds(OrgId);
                }

                // The flag is written onto the filter, and the repository receives it through that
                // filter.
                bool hasProAccess = await GetEnableSafetyAlertV2FlagAsync(OrgId).ConfigureAwait(false);

                dashboardCountFilter.SafetyAlertV2 = hasProAccess;
                data = _repo.GetOrganisationStats(OrgId, dashboardCountFilter);
                response.Data = new BaseResponseData { OrgStats = data };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetOrganisationStatsAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Counts incidents or Safety Alerts per category for a date window, depending on the
        /// organisation's SafetyAlertV2 page flag.
        /// </summary>
        public async Task<BaseResponse> GetIncidentCategoryCountsAsync(ReportsFilter reportsFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);

            try
            {
                if (reportsFilter == null)
                {
                    response.Message = "ReportsFilter is required.";
                    response.HttpStatusCode = 400;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // FromDate and ToDate are what the repository receives.
                // ConvertReportsFilterDatesToUtc changes only StartDate and EndDate, so these two
                // values are passed on exactly as sent.
                if (reportsFilter.FromDate == null || reportsFilter.ToDate == null)
                {
                    response.Message = "FromDate and ToDate are required.";
                    response.HttpStatusCode = 400;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Only zero is rejected here, and the early return keeps Status Success with the
                // message in Data.
                if (reportsFilter.OrgId == 0)
                {
                    response.Data = new { Message = "OrganisationId is required." };
                    return response;
                }
                // The caller's division filter, possibly null; it is replaced below when the flag
                // is on.
                var divisionIds = reportsFilter?.DivisionId;
                if (reportsFilter != null && reportsFilter.LocationId == null)
                {
                    // A null location list falls back to the locations linked to the current user
                    // for this organisation.
                    reportsFilter.LocationId = _repo.GetLocationsByUserId(_currentUserDetails.CurentUserId, reportsFilter.OrgId);
                }
                // Convert local dates to UTC before querying (data is stored in UTC)
                ConvertReportsFilterDatesToUtc(reportsFilter);

                bool hasProAccess = await GetEnableSafetyAlertV2FlagAsync(reportsFilter.OrgId).ConfigureAwait(false);
                var categories = new List<IncidentCountDBO>();
                if (hasProAccess)
                {
                    // With the flag on, division ids become the ids of the organisation's "Safety
                    // Alerts" category configurations, so any division filter sent by the caller
                    // is ignored.
                    var Categoryconfigurations = await new CategoryConfigurationsRepo(_connectionString).GetCategoryConfigurationsByModuleNameAsync(reportsFilter.OrgId, "Safety Alerts").ConfigureAwait(false);
                    divisionIds = Categoryconfigurations.Select(c => c.Id).ToList();
                    categories = _repo.GetSafetyAlertCategoryCounts(reportsFilter.OrgId, reportsFilter.FromDate.Value, reportsFilter.ToDate.Value, reportsFilter.LocationId, divisionIds);
                }
                else
                {
                    // Without the flag, the caller's division ids, possibly null, go to the
                    // incident query.
                    categories = _repo.GetIncidentCategoryCounts(reportsFilter.OrgId, reportsFilter.FromDate.Value, reportsFilter.ToDate.Value, reportsFilter.LocationId, divisionIds);
                }

                response.Data = new BaseResponseData { IncidentCounts = categories };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetIncidentCategoryCountsAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
        /// <summary>
        /// Produces one count per division per local day across the requested range, with zero rows
        /// added for days that have no data.
        /// </summary>
        public async Task<BaseResponse> GetIncidentCountsAsync(ReportsFilter reportsFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);

            try
            {
                if (reportsFilter == null)
                {
                    response.Message = "ReportsFilter is required.";
                    response.HttpStatusCode = 400;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                if (reportsFilter.OrgId == 0)
                {
                    // Unlike the category counts report, a zero organisation id here returns HTTP
                    // 400.
                    response.Data = new { Message = "OrganisationId is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Access requires the organisation to be among the user's owned organisations;
                // denial sets only ErrorCode.
                if (_currentUserDetails.OwnedOrgs == null || !_currentUserDetails.OwnedOrgs.Contains(reportsFilter.OrgId))
                {
                    response.ErrorCode = ErrorCode.ACCESS_DENIED_FOR_ORGANISATION;
                    return response;
                }

                // The division list drives zero-filling. With no DivisionId every division of the
                // organisation is used; otherwise it is narrowed by DivisionId and the caller's
                // LocationId, read before the location fallback below.
                var divisions = new DivisionsRepo(_connectionString);
                var divisionsData = reportsFilter.DivisionId == null ? await divisions.GetAllDivisionsDataAsync(reportsFilter.OrgId, null, null) :
                                        await divisions.GetAllDivisionsDataAsync(reportsFilter.OrgId, reportsFilter.DivisionId, reportsFilter.LocationId);

                // fetch the user accessible sites if location id is empty
                if (reportsFilter != null && reportsFilter.LocationId == null)
                {
                    // A null location list falls back to the locations linked to the current user.
                    reportsFilter.LocationId = _repo.GetLocationsByUserId(_currentUserDetails.CurentUserId, reportsFilter.OrgId);
                }

                // Convert local dates to UTC before querying (data is stored in UTC)
                // Extract local calendar dates before conversion for date range iteration
                DateTime? localStart = reportsFilter.StartDate?.Date;
                // The local calendar days are captured before ConvertReportsFilterDatesToUtc
                // overwrites StartDate and EndDate with UTC instants. If either date is missing,
                // the later .Value throws and the catch returns the generic error.
                DateTime? localEnd = reportsFilter.EndDate?.Date;
                ConvertReportsFilterDatesToUtc(reportsFilter);
                // The same organisation time zone the date conversion used, needed to map stored
                // UTC dates back to local days.
                var timeZoneId = new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn).GetTimeZoneByOrgId(reportsFilter.OrgId);

                bool hasProAccess = await GetEnableSafetyAlertV2FlagAsync(reportsFilter.OrgId).ConfigureAwait(false);
                var data = new List<IncidentCountDBO>();
                if (hasProAccess)
                {
                    var Categoryconfigurations = await new CategoryConfigurationsRepo(_connectionString).GetCategoryConfigurationsByModuleNameAsync(reportsFilter.OrgId, "Safety Alerts").ConfigureAwait(false);
                    // The filter's DivisionId is overwritten with the Safety Alert category ids,
                    // but divisionsData was already loaded from the original value, so
                    // zero-filling still uses the original divisions.
                    reportsFilter.DivisionId = Categoryconfigurations.Select(c => c.Id).ToList();
                    data = await _repo.SafetyAlertCountByDate(reportsFilter);
                }
                else
                {
                    data = await _repo.incidentCountByDate(reportsFilter);
                }
                // DB returns UTC times; convert to site-local once before grouping so Daily/Weekly/Monthly use local dates
                foreach (var item in data)
                {
                    // Each row's date is replaced by the local calendar day it falls on, so rows
                    // from different UTC days can now share a day.
                    item.Date = TimeConverter.LocalTime(item.Date.Value, timeZoneId).Date;
                }
                // Rows are regrouped because the local-day conversion can merge days. For example,
                // two rows for one division dated 20 and 21 March UTC that both fall on 21 March
                // locally, with counts 2 and 3, become one row with count 5, named after the first
                // row.
                data = data
                .GroupBy(x => new { x.DivisionId, x.Date })
                .Select(g => new IncidentCountDBO
                {
                    DivisionId = g.Key.DivisionId,
                    Date = g.Key.Date,
                    DivisionName = g.First().DivisionName,
                    Count = g.Sum(x => x.Count)
                })
                .ToList();
                // Populate missing dates with count = 0 using LINQ
                var allDates = GetDates(localStart.Value, localEnd.Value).ToList();

                var divisionLookup = divisionsData.Where(d => d.Id.HasValue).ToDictionary(d => d.Id);

                // Every local day is paired with every division that has an id, and a zero row is
                // added wherever no real row matches. For example, 3 days and 2 divisions give 6
                // slots; with 4 real rows, 2 zero rows are added. Real rows for divisions outside
                // divisionsData are kept.
                var missingDataList = allDates
                    .SelectMany(day => divisionsData, (day, division) => new { day, division })
                    .Where(combo => combo.division.Id.HasValue)
                    .Where(combo => !data.Any(x => x.DivisionId == combo.division.Id && x.Date == combo.day))
                    .Select(combo => new IncidentCountDBO
                    {
                        Count = 0,
                        Date = combo.day,
                        DivisionId = combo.division.Id.Value,
                        DivisionName = combo.division.DivisionName
                    })
                    .ToList();

                // Combine real data with zero-count data
                data.AddRange(missingDataList);
                // The final list is ordered by division name, then by date, so each division's
                // days appear together in date order.
                response.Data = new BaseResponseData
                {
                    IncidentCounts = data.OrderBy(x => x.DivisionName).ThenBy(x => x.Date).ToList()
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetIncidentCountsAsync");
                // The exception text is logged but not returned to the caller.
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
    }
}

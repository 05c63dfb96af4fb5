/*
 * Serves the read side of safety alerts: one alert with its JSON check fields decoded and its
 * assignees attached, a filtered and paged list, and counts per configured status group. The list
 * and count paths first pass the caller's filter through ApplyFiltersAsync, which narrows it to
 * the current user's sites, divisions, companies and reporters. They then convert its date bounds
 * to UTC in the organisation's time zone before querying the repository. The list is then enriched
 * in order: check fields are normalized, overdue days are injected, closure fields are optionally
 * added, and associated records, action tracker counts and pending-with names are attached in
 * batches. The three response-building methods catch every exception, log it and return an Error
 * status instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Common;
using IncidentReporter.DAL.Models.DTOs.SafetyAlerts;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Controllers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Repositories;
using MySqlX.XDevAPI.Relational;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    public partial class SafetyAlertsBll : BaseBLL
    {
        /// <summary>
        /// Checks in order: the organisation must exist, then the alert is looked up under the
        /// module id resolved from the "Safety Alerts" name. Either lookup returning null ends the
        /// call with a Fail status and its own message.
        /// </summary>
        public async Task<IncidentReporter.API.Models.BaseResponse> GetSafetyAlertByIdAsync(int orgId, int alertId)
        {
            // Starting as Fail means each early return reports failure without setting the status
            // again; only the full path switches it to Success.
            var response = new IncidentReporter.API.Models.BaseResponse(IncidentReporter.API.Models.ResponseStatus.Fail);

            try
            {
                var organisationRepo = new IncidentReporter.DAL.Repositories.OrganisationRepo(_connectionString);
                var organisationDetails = await organisationRepo.GetOrgById(orgId);
                if (organisationDetails == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                int moduleId = new IncidentReporter.DAL.Repositories.TaltetorRepo(_connectionString)
                    .GetMimetoModuleIdByModuleName("Safety Alerts");

                var alert = await _safetyAlertsRepo.GetSafetyAlertsDetailsByIdAsync(orgId, moduleId, alertId);

                if (alert == null)
                {
                    response.Message = "Safety alert not found by given ID";
                    return response;
                }

                // The raw Checks string is replaced by its parsed token in ChecksJson and then
                // cleared, so the response carries only the parsed form. Malformed JSON here
                // throws into the outer catch and turns the whole call into an Error.
                if (alert.Checks != null)
                {
                    alert.ChecksJson = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JToken>(alert.Checks ?? "[]");
                    alert.Checks = null;
                }

                // The literal text "null" is skipped like a blank value. Unlike Checks, a parse
                // failure here keeps the raw string, so bad ActionChecks data never fails the
                // request.
                if (!string.IsNullOrWhiteSpace(alert.ActionChecksString) && alert.ActionChecksString != "null")
                {
                    try
                    {
                        alert.ActionChecks = JsonConvert.DeserializeObject<JToken>(alert.ActionChecksString);
                    }
                    catch (JsonException)
                    {
                        alert.ActionChecks = alert.ActionChecksString;
                    }
                }

                if (!string.IsNullOrWhiteSpace(alert.ListPageChecksString) && alert.ListPageChecksString != "null")
                {
                    // The as-cast yields null whenever the helper returns something other than a
                    // JToken, leaving ListPageChecks empty in that case.
                    alert.ListPageChecks = ListPageChecksHelper.ParseForResponse(alert.ListPageChecksString) as JToken;
                }

                // Assignees are looked up by alert id alone, after the org-scoped lookup has
                // confirmed the alert belongs to orgId.
                alert.AssignedTo = await _safetyAlertsRepo.GetSafetyAlertAssigneesAsync(alertId);

                response.Status = IncidentReporter.API.Models.ResponseStatus.Success;
                response.Message = "Safety alert fetched successfully.";
                response.Data = new { SafetyAlert = alert };
            }
            catch (Exception ex)
            {
                // Error is kept distinct from Fail: Fail means a lookup found nothing, and Error
                // means an exception was logged.
                response.Status = IncidentReporter.API.Models.ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetSafetyAlertByIdAsync");
            }

            return response;
        }

        /// <summary>
        /// Starts as Success, so an empty list is still a successful response; only an exception
        /// sets Error.
        /// </summary>
        public async Task<IncidentReporter.API.Models.BaseResponse> GetSafetyAlertsAsync(int orgId, IncidentReporter.DAL.Models.SafetyAlertListFilter objSafetyAlertFilter)
        {
            IncidentReporter.API.Models.BaseResponse response = new IncidentReporter.API.Models.BaseResponse(IncidentReporter.API.Models.ResponseStatus.Success);
            try
            {
                // Any PageLimit above this configured cap is clamped down to it before paging.
                int maxPageLimit = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                int recordCount = 0;

                if (objSafetyAlertFilter == null)
                {
                    objSafetyAlertFilter = new IncidentReporter.DAL.Models.SafetyAlertListFilter();
                }

                // The route orgId replaces any caller-supplied organisation list. This must happen
                // before ApplyFiltersAsync, which reads the first OrgId entry.
                objSafetyAlertFilter.OrgId = new List<int> { orgId };
                objSafetyAlertFilter = await ApplyFiltersAsync(objSafetyAlertFilter);

                //--- pagination
                objSafetyAlertFilter.PageLimit = objSafetyAlertFilter.PageLimit > maxPageLimit ? maxPageLimit : objSafetyAlertFilter.PageLimit;

                // A positive PageLimit turns the 1-based PageNumber into a row offset. For
                // example, PageLimit 20 and PageNumber 3 give offset (3-1)*20 = 40, and a
                // PageNumber of 0 or less counts as page 1, giving offset 0. With no limit,
                // PageNumber is left as sent.
                if (objSafetyAlertFilter.PageLimit > 0)
                {
                    int page = objSafetyAlertFilter.PageNumber > 0 ? objSafetyAlertFilter.PageNumber : 1;
                    objSafetyAlertFilter.PageNumber = (page - 1) * objSafetyAlertFilter.PageLimit;
                }

                var organisationRepo = new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn);
                // FindSystemTimeZoneById throws for an unknown id, which lands in the catch and
                // returns Error before any alerts are read.
                var timeZoneId = organisationRepo.GetTimeZoneByOrgId(objSafetyAlertFilter.OrgId.FirstOrDefault());
                var userTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                NormalizeDateFilterToUtc(objSafetyAlertFilter, userTimeZone);

                // The repository returns the page of alerts and, through the out parameter, the
                // total count used for TotalNumberOfRecords.
                var data = _safetyAlertsRepo.Get(objSafetyAlertFilter, out recordCount);

                // Normalize ActionChecks (may be JSON string) into JToken
                ActionChecksHelper.NormalizeActionChecksOnList(
                    data,
                    x => x.ActionChecks,
                    (x, v) => x.ActionChecks = v
                );

                // Normalize ListPageChecks (may be JSON string) into JToken for response
                ListPageChecksHelper.NormalizeListPageChecksOnList(
                    data,
                    x => x.ListPageChecks,
                    (x, v) => x.ListPageChecks = v
                );

                //Inject OverdueDays from C#
                int safetyAlertsModuleId = new IncidentReporter.DAL.Repositories.TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Safety Alerts");
                // Runs after ListPageChecks normalization because it rewrites the overdue-days
                // entry inside those checks.
                await CalculateAndInjectOverdueDaysAsync(orgId, safetyAlertsModuleId, data).ConfigureAwait(false);

                var organisationPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId)
                    .ConfigureAwait(false);
                // Closure fields are only injected when the module-scoped EnableClosureColumns
                // flag is on (false when absent) and there are alerts. The closed-state names come
                // from the FinalActionName page flag, with "Closed" passed to the parser as the
                // fallback.
                if (Utils.GetModuleScopedBooleanFlagFromPageFlags(organisationPreferences, safetyAlertsModuleId,
                    "EnableClosureColumns", false) &&
                    data != null && data.Any())
                {
                    var closedStateNames = ActionChecksHelper.ParseActionNames(
                        Utils.GetModuleScopedValueFromPageFlags<JToken>(organisationPreferences, safetyAlertsModuleId,
                            "FinalActionName", null),
                        "Closed");

                    InjectClosureFields(data, timeZoneId, closedStateNames);
                }

                if (data != null && data.Count > 0)
                {
                    // All per-alert extras below use this one id list, so each lookup is a single
                    // batched call for the page instead of one call per alert.
                    var recordIds = data.Select(a => a.Id).ToList();
                    int safetyAlertsModuleIdForAssoc = safetyAlertsModuleId;

                    var associatedModulesByRecordId = await IncidentReporter.API.Helpers.ModuleAssociationHelper
                        .GetAssociatedRecordsForListAsync(_connectionString, orgId, safetyAlertsModuleIdForAssoc, recordIds, true)
                        .ConfigureAwait(false);

                    int atModuleId = new IncidentReporter.DAL.Repositories.TaltetorRepo(_connectionString)
                        .GetMimetoModuleIdByModuleName("Action Trackers");
                    var actionTrackerCounts = _safetyAlertsRepo.GetActionTrackerCounts(orgId, safetyAlertsModuleIdForAssoc, atModuleId, recordIds);

                    foreach (var alert in data)
                    {
                        // Alerts without an entry in the association map get an empty list rather
                        // than null, and alerts without a tracker count get 0.
                        if (associatedModulesByRecordId.TryGetValue(alert.Id, out var dto))
                        {
                            alert.AssociatedModules = dto;
                        }
                        else
                        {
                            alert.AssociatedModules = new System.Collections.Generic.List<IncidentReporter.DAL.Models.AssociatedModuleRecordDto>();
                        }
                        alert.ActionTrackerCount = actionTrackerCounts.TryGetValue(alert.Id, out int cnt) ? cnt : 0;
                    }

                    // Set PendingWith as concatenated user name(s) using recordIds already in memory
                    var pendingWithByRecordId = _safetyAlertsRepo.GetPendingWithNames(orgId, safetyAlertsModuleIdForAssoc, recordIds);
                    foreach (var alert in data)
                    {
                        // PendingWith stays null for alerts that have no pending user names.
                        alert.PendingWith = pendingWithByRecordId.TryGetValue(alert.Id, out var names) ? names : null;
                    }
                }

                var responseData = new IncidentReporter.API.Models.BaseResponseData()
                {
                    SafetyAlerts = data
                };

                // The total is only reported when paging was requested. After the offset
                // conversion, page 1 has PageNumber 0, so PageLimit is what still triggers the
                // total in that case.
                if (objSafetyAlertFilter.PageNumber > 0 || objSafetyAlertFilter.PageLimit > 0)
                {
                    responseData.TotalNumberOfRecords = recordCount;
                }

                response.Data = responseData;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetSafetyAlertsAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = IncidentReporter.API.Models.ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Reuses the list filtering so the counts match what the list would show. A null group
        /// configuration is reported as a missing organisation with a Fail status.
        /// </summary>
        public async Task<IncidentReporter.API.Models.BaseResponse> GetSafetyAlertStatusGroupCountAsync(
            int orgId,
            IncidentReporter.DAL.Models.SafetyAlertListFilter filter)
        {
            IncidentReporter.API.Models.BaseResponse response = new IncidentReporter.API.Models.BaseResponse(IncidentReporter.API.Models.ResponseStatus.Fail);

            try
            {
                int moduleId = new IncidentReporter.DAL.Repositories.TaltetorRepo(_connectionString)
                    .GetMimetoModuleIdByModuleName("Safety Alerts");

                var groups = await Helpers.StatusGroupCountHelper.GetConfiguredGroupsForOrgAsync(_conn, orgId, moduleId)
                    .ConfigureAwait(false);

                if (groups == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                filter = filter ?? new IncidentReporter.DAL.Models.SafetyAlertListFilter();
                filter.OrgId = new List<int> { orgId };
                // Paging is cleared before ApplyFiltersAsync so the count query spans every
                // matching alert instead of one page.
                filter.PageNumber = 0;
                filter.PageLimit = 0;
                filter = await ApplyFiltersAsync(filter);
                var userTimeZone = TimeZoneInfo.FindSystemTimeZoneById(
                    new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId));
                NormalizeDateFilterToUtc(filter, userTimeZone);

                var statusGroupCountByAlertStateType =
                    await _safetyAlertsRepo.GetSafetyAlertCountByStateTypeAsync(moduleId, filter).ConfigureAwait(false);

                response.Status = IncidentReporter.API.Models.ResponseStatus.Success;
                // Repository counts are keyed by alert state type, and BuildResponse folds them
                // into the organisation's configured groups.
                response.Data = Helpers.StatusGroupCountHelper.BuildResponse(groups, statusGroupCountByAlertStateType);
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetSafetyAlertStatusGroupCountAsync");
                response.Status = IncidentReporter.API.Models.ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Works out overdue days for each alert against the current date in the organisation's
        /// time zone and writes the figure into the overdue entry of its list page checks. The
        /// alerts are changed in place and nothing is returned; a null or empty list returns
        /// straight away.
        /// </summary>
        async Task CalculateAndInjectOverdueDaysAsync(int orgId, int moduleId, List<IncidentReporter.DAL.Models.SafetyAlertsDbo> alerts)
        {
            if (alerts == null || !alerts.Any()) return;

            var organisationRepo = new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn);
            var timeZoneId = organisationRepo.GetTimeZoneByOrgId(orgId);
            var orgCurrentDate = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(DateTime.UtcNow, timeZoneId).Date;
            // Final-state names are matched trimmed and case-insensitively. If the preferences
            // cannot be read or parsed, the set stays empty, so every alert is treated as not
            // final.
            var finalStateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var orgPreferences = await new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn)
                    .GetOrganisationPreferences(orgId)
                    .ConfigureAwait(false);

                if (orgPreferences != null && !string.IsNullOrWhiteSpace(orgPreferences.PageFlags))
                {
                    // PageFlags is expected to be a JSON array of objects. The entry whose
                    // mimetoModuleId equals moduleId holds the FinalStateNames array.
                    var pageFlagsList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferences.PageFlags);
                    if (pageFlagsList != null)
                    {
                        var sa = pageFlagsList.FirstOrDefault(p =>
                            p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == moduleId);

                        if (sa != null && sa.ContainsKey("FinalStateNames"))
                        {
                            // Newtonsoft stores nested JSON arrays inside a Dictionary<string,
                            // object> as JArray, so this cast succeeds for an array. Any other
                            // shape is ignored.
                            var fsArray = sa["FinalStateNames"] as Newtonsoft.Json.Linq.JArray;
                            if (fsArray != null)
                            {
                                foreach (var item in fsArray)
                                {
                                    finalStateNames.Add(item.ToString().Trim());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "CalculateAndInjectOverdueDaysAsync");
            }

            // Each alert has its own try block, so one malformed alert is logged and skipped
            // without stopping the rest.
            foreach (var alert in alerts)
            {
                try
                {
                    bool isFinal = !string.IsNullOrWhiteSpace(alert.AlertState) && finalStateNames.Contains(alert.AlertState.Trim());

                    DateTime? expectedDate = null;
                    JToken listPageToken = null;
                    JArray listPageArray = null;

                    // ListPageChecks may already be a JToken, a JSON string, or some other object,
                    // and each case is turned into a token. Parse failures are swallowed, which
                    // leaves the token null and the alert unchanged.
                    if (alert.ListPageChecks != null)
                    {
                        listPageToken = alert.ListPageChecks as JToken;
                        var strValue = alert.ListPageChecks as string;

                        if (listPageToken == null && strValue != null)
                        {
                            try { listPageToken = JToken.Parse(strValue); } catch { }
                        }
                        else if (listPageToken == null)
                        {
                            try { listPageToken = JToken.FromObject(alert.ListPageChecks); } catch { }
                        }

                        listPageArray = listPageToken as JArray;

                        if (listPageArray != null)
                        {
                            foreach (var kvp in listPageArray.Children<JObject>())
                            {
                                // The first object with a parseable due date wins, and later
                                // objects are skipped. A matching key is compared trimmed and
                                // case-insensitively against ExpectedDueDateKeys, and its value
                                // must be a string that DateTime.TryParse accepts.
                                if (expectedDate.HasValue) continue;

                                var dateProp = kvp.Properties().FirstOrDefault(p => IncidentReporter.DAL.Models.ConstantsDBO.ExpectedDueDateKeys.Any(k => string.Equals(k, p.Name.Trim(), StringComparison.OrdinalIgnoreCase)));
                                if (dateProp != null && dateProp.Value.Type == JTokenType.String && DateTime.TryParse(dateProp.Value.ToString(), out DateTime parsedDate)) expectedDate = parsedDate;
                            }
                        }
                    }

                    if (listPageArray != null && expectedDate.HasValue)
                    {
                        JProperty overdueProp = null;
                        foreach (var kvp in listPageArray.Children<JObject>())
                        {
                            // The overdue value is written into the first object that has any of
                            // the ExpectedOverdueDaysKeys, which need not be the object that held
                            // the due date.
                            overdueProp = kvp.Properties().FirstOrDefault(p => IncidentReporter.DAL.Models.ConstantsDBO.ExpectedOverdueDaysKeys.Any(k => string.Equals(k, p.Name.Trim(), StringComparison.OrdinalIgnoreCase)));
                            if (overdueProp != null) break;
                        }

                        // A value counts as real unless it is missing, null, undefined or a blank
                        // string.
                        bool hasRealOverdueValue = overdueProp != null && overdueProp.Value != null && overdueProp.Value.Type != JTokenType.Null &&
                                                    overdueProp.Value.Type != JTokenType.Undefined &&
                                                    (overdueProp.Value.Type != JTokenType.String || !string.IsNullOrWhiteSpace(overdueProp.Value.ToString()));

                        // A final-state alert with a real overdue value keeps it as a frozen
                        // figure, and a final-state alert without one gets "0". Other alerts get
                        // the whole days past due: due 5 days before the org's current date gives
                        // "5", and due today or later gives "0". Nothing is written when no
                        // overdue key exists.
                        if (overdueProp != null && !(isFinal && hasRealOverdueValue))
                        {
                            int overdueDays = 0;
                            if (!isFinal)
                            {
                                if (orgCurrentDate > expectedDate.Value.Date) overdueDays = (int)(orgCurrentDate - expectedDate.Value.Date).TotalDays;
                            }
                            overdueProp.Value = overdueDays.ToString();
                        }
                        // Storing the parsed array means a string input leaves as a token, but
                        // only when a due date was found.
                        alert.ListPageChecks = listPageArray;
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, null, "CalculateAndInjectOverdueDaysAsync");
                }
            }
        }

        /// <summary>
        /// Mutates the given filter and returns that same instance. It needs OrgId to be set,
        /// because its first entry is taken as the organisation (0 if the list is empty).
        /// </summary>
        public async Task<IncidentReporter.DAL.Models.SafetyAlertListFilter> ApplyFiltersAsync(IncidentReporter.DAL.Models.SafetyAlertListFilter objSafetyAlertFilter)
        {
            int orgId = objSafetyAlertFilter.OrgId.FirstOrDefault();
            int currentUserId = _currentUserDetails.CurentUserId;
            int moduleId = new IncidentReporter.DAL.Repositories.TaltetorRepo(_connectionString)
                .GetMimetoModuleIdByModuleName("Safety Alerts");

            if (objSafetyAlertFilter.ShowPendingWithMe)
            {
                var pendingWithMeIds = _safetyAlertsRepo.GetPendingWithMeSafetyAlertIds(orgId, moduleId, currentUserId);
                // An empty pending-with-me result is replaced with a single -1, so the id list is
                // never empty when the flag is set.
                objSafetyAlertFilter.PendingWithMeIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
            }

            if (IncidentReporter.DAL.Helpers.VisibilityQueryHelper.ShouldApplyShowOwnFilter(_conn, orgId, currentUserId, moduleId))
            {
                objSafetyAlertFilter.ShowOwnUserId = currentUserId;
            }

            // These three checks capture the caller's own choices before any defaults are filled
            // in, so the company and reporter branches below react to the original request.
            bool noSiteFilter = (objSafetyAlertFilter.SiteId == null || !objSafetyAlertFilter.SiteId.Any());
            bool noCompanyFilter = (objSafetyAlertFilter.CompanyId == null || !objSafetyAlertFilter.CompanyId.Any());
            bool noReporterFilter = (objSafetyAlertFilter.ReportedByUserIds == null || !objSafetyAlertFilter.ReportedByUserIds.Any());

            var permitRepo = new IncidentReporter.DAL.Repositories.PtwRepo(_conn);
            int defaultCompanyId = permitRepo.GetDefaultCompany(orgId);

            var userInfo = await new IncidentReporter.DAL.Repositories.IncidentsRepo(_conn).GetUserAccessInfoAsync(_currentUserDetails.CurentUserId, orgId, _conn);

            if (noSiteFilter)
            {
                // With no site filter, the filter falls back to every site the user can access.
                objSafetyAlertFilter.SiteId = userInfo.UserSiteIds.Select(siteId => Convert.ToInt32(siteId)).ToList();
            }

            // Divisions are always passed through the accessibility resolver, whether or not the
            // caller sent any.
            objSafetyAlertFilter.DivisionId = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, objSafetyAlertFilter.DivisionId, true);

            // Example with user company 7 and default company 1: no company filter gives CompanyId
            // [7, 1], and reporters are derived from those companies unless the caller named some.
            // A caller filter of [3] gives [3, 1] through the next branch, which adds to the
            // caller's own list. If the user has no company, a caller filter is used as sent, and
            // with no company filter at all CompanyId stays unset.
            if (noCompanyFilter && userInfo.CompanyId > 0)
            {
                objSafetyAlertFilter.CompanyId = new List<int> { (int)userInfo.CompanyId, defaultCompanyId };
                if (noReporterFilter)
                {
                    objSafetyAlertFilter.ReportedByUserIds = _safetyAlertsRepo.GetUserIdsByCompanyIds(objSafetyAlertFilter);
                }
            }
            else if (!noCompanyFilter && userInfo.CompanyId != 0 && noReporterFilter)
            {
                objSafetyAlertFilter.CompanyId.Add(defaultCompanyId);
                objSafetyAlertFilter.ReportedByUserIds = _safetyAlertsRepo.GetUserIdsByCompanyIds(objSafetyAlertFilter);
            }
            else if (!noCompanyFilter && noReporterFilter)
            {
                objSafetyAlertFilter.ReportedByUserIds = _safetyAlertsRepo.GetUserIdsByCompanyIds(objSafetyAlertFilter);
            }

            // Set last, after every access rule has been applied.
            objSafetyAlertFilter.CurrentUserId = _currentUserDetails.CurentUserId;

            return objSafetyAlertFilter;
        }
    }
}

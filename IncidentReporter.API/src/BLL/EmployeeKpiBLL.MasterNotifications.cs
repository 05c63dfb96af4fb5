/*
 * Builds KPI export and report data, and sends KPI master notifications. Rating rows are pivoted
 * into a DataTable with one row per user and one column per KPI, and per-site plant averages are
 * grouped under each KPI. A dropdown query lists the users that have KPI records. Organisation
 * preference JSON is read to decide whether create or update notifications are enabled. The two
 * publish methods do not check those flags themselves; they pick recipients who match both a role
 * and a site of the master and queue an NSQ event. Everything runs through the shared _repo,
 * _usersRepo, _conn and _currentUserDetails.
 */
using IncidentReporter.API.Models;
using System;
using System.Collections.Generic;
using IncidentReporter.DAL.Repositories;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using System.Data;
using System.IO;
using Path = System.IO.Path;
using System.Linq;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.API.Helpers;
using System.Configuration;
using System.Collections.Concurrent;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace IncidentReporter.API.BLL
{
    public partial class EmployeeKpiBLL : BaseBLL
    {
        // ===================== Export helpers =====================

        /// <summary>
        /// Pivots per-row KPI ratings into one row per user with one column per KPI (keyed by display header).
        /// The Overall column uses the highest stored OverallRating of the user's rows.
        /// </summary>
        public DataTable ConvertKpiToDataTable(List<EmployeeKpiRatingDTO> rows, List<UserKpiConfigDTO> config, Dictionary<int, string> siteMap)
        {
            // Only include KPI columns that actually have rating data
            var presentLookupIds = new HashSet<int>(rows.Select(r => r.LookupId).Distinct());
            // Drops config entries with no matching rating rows, so an empty rows list gives a
            // table with only the User name, Sites and Overall columns.
            config = config.Where(c => presentLookupIds.Contains(c.LookupId)).ToList();

            var dataTable = new DataTable();
            dataTable.Columns.Add("User name");
            dataTable.Columns.Add("Sites");
            var lookupIdToHeader = new Dictionary<int, string>();
            foreach (var c in config)
            {
                // For example, Description "Attendance", ExpectedNumber 95 and Unit Percentage
                // give the header "Attendance (Target: 95 %)"; lookupIdToHeader keeps it so the
                // row loop can find the same column by LookupId.
                var header = BuildDisplayHeader(c);
                dataTable.Columns.Add(header);
                lookupIdToHeader[c.LookupId] = header;
            }
            dataTable.Columns.Add("Overall");

            // Groups on the UserId and UserName pair. ByLookup sums AchievedNumber per LookupId:
            // two rows for LookupId 3 with 4 and 6 give a cell value of 10. Overall is the maximum
            // OverallRating, and a null UserName sorts as an empty string, so it comes first.
            var grouped = rows.GroupBy(r => new { r.UserId, r.UserName })
                              .Select(g => new { g.Key.UserId, g.Key.UserName, Overall = g.Max(x => x.OverallRating), ByLookup = g.GroupBy(x => x.LookupId).ToDictionary(x => x.Key, x => x.Sum(y => y.AchievedNumber)) })
                              .OrderBy(a => a.UserName ?? string.Empty);

            foreach (var item in grouped)
            {
                var row = dataTable.NewRow();
                row["User name"] = item.UserName ?? string.Empty;
                // siteMap is keyed by user id; a user with no entry gets an empty Sites cell.
                row["Sites"] = siteMap.ContainsKey(item.UserId) ? siteMap[item.UserId] : string.Empty;
                foreach (var c in config)
                {
                    var header = lookupIdToHeader[c.LookupId];
                    // A KPI column the user has no rows for is filled with 0 rather than left
                    // blank.
                    var val = item.ByLookup.ContainsKey(c.LookupId) ? item.ByLookup[c.LookupId] : 0;
                    row[header] = val;
                }
                row["Overall"] = item.Overall;
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        // ===================== Dropdown =====================

        /// <summary>
        /// Returns the users that have KPI records for the given KPI master.
        /// </summary>
        public async Task<BaseResponse> GetEmployeeKpiUserDropDownAsync(int orgId, int kpiMasterId)
        {
            // Starts as Fail, so only a completed lookup sets Success.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);

                // An unknown organisation returns Error with a message, and the repository is not
                // queried.
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var result = await _repo.GetUsersWithKpiRecords(orgId, kpiMasterId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetEmployeeKpiUserDropDownAsync");
                response.Status = ResponseStatus.Error;
                // The exception text goes back to the caller in the response message.
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Builds the display header for a KPI config entry:
        /// "Description (Target: X)"
        /// </summary>
        private static string BuildDisplayHeader(UserKpiConfigDTO c)
        {
            // The " %" suffix is added only when Unit is set and equals Percentage; a null Unit
            // gives no suffix.
            var unitSuffix = (c.Unit.HasValue && c.Unit.Value == KpiUnitType.Percentage) ? " %" : string.Empty;
            return $"{c.Description} (Target: {c.ExpectedNumber}{unitSuffix})";
        }

        /// <summary>
        /// Normalises a string for safe comparison (lowercase, letters/digits only).
        /// </summary>
        private static string NormalizeKey(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // Keeps only letters and digits and lowercases them, so "Site-A 1" becomes "sitea1";
            // null or blank input gives an empty string.
            return new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Removes invalid filename characters and replaces spaces with underscores.
        /// </summary>
        private string SanitizeFileNameToken(string value)
        {
            // Null or blank input falls back to the token "SITE".
            if (string.IsNullOrWhiteSpace(value)) return "SITE";
            // Spaces become underscores first, then each character invalid in a file name is
            // replaced, so "North Plant/2" becomes "North_Plant_2".
            var sanitized = value.Trim().Replace(" ", "_");
            foreach (var c in Path.GetInvalidFileNameChars())
                sanitized = sanitized.Replace(c, '_');
            return string.IsNullOrWhiteSpace(sanitized) ? "SITE" : sanitized;
        }

        /// <summary>
        /// Publishes a NSQ notification event when a new KPI master is created,
        /// targeting users whose role and site match those configured on the master.
        /// </summary>
        private async Task PublishKpiMasterCreatedAsync(int orgId, int masterId, string masterUid, string priority = "Low")
        {
            // The roles and sites configured on the master define who may be notified.
            var roleDetails = _repo.GetUserKpiMasterRoles(orgId, masterId);
            var locationDetails = _repo.GetUserKpiMasterSites(orgId, masterId);

            var roleIds = (roleDetails?.Select(r => r.RoleId).Distinct().ToList()) ?? new List<int>();
            var locationIds = (locationDetails?.Select(s => s.SiteId).Distinct().ToList() ?? new List<int>());
            // No event is sent unless the master has at least one role and at least one site.
            if (!roleIds.Any() || !locationIds.Any()) return;

            var userIdsForRoles = new HashSet<int>(_usersRepo.GetUsersIdByRoleIds(orgId, roleIds));
            var userIdsForLocation = new HashSet<int>(_usersRepo.GetUsersIdByLocationId(orgId, locationIds));
            // A recipient must match both a role and a site: role users {1,2,3} and site users
            // {2,3,4} give {2,3}.
            var matchingUserIds = userIdsForRoles.Intersect(userIdsForLocation).ToList();
            if (!matchingUserIds.Any()) return;

            var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
            // The name recorded in the event is that of the user making the current request.
            var createdByName = _usersRepo.GetUserNameById(_currentUserDetails.CurentUserId);

            var @event = new Event("NOTIFICATION_FOR_KPI_MASTER_CREATED");
            @event.Add("OrgId", orgId);
            @event.Add("OrganisationName", org?.OrganisationName ?? string.Empty);
            // RecipientIds is sent as a JSON array string, for example "[2,3]".
            @event.Add("RecipientIds", Newtonsoft.Json.JsonConvert.SerializeObject(matchingUserIds));
            @event.Add("KpiMasterId", masterId);
            @event.Add("KpiMasterUid", masterUid);
            @event.Add("CreatedByName", createdByName);
            @event.Add("Priority", priority);

            // The topic name comes from the NOTIFICATIONS_TOPIC_NAME app setting.
            NsqHelper.AddToNSQ(@event, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>
        /// Looks up the KPI module id, scans the PageFlags JSON array for the object whose
        /// mimetoModuleId equals it, and reads SendNotificationOnCreate from that entry. Any
        /// missing data, unreadable value or exception gives false.
        /// </summary>
        private async Task<bool> GetSendNotificationOnCreateAsync(int orgId)
        {
            var defaultValue = false;
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var prefs = await orgRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);
                if (prefs == null || string.IsNullOrWhiteSpace(prefs.PageFlags)) return defaultValue;

                var mimetoRepo = new TaltetorRepo(_conn);
                int kpiModuleId = mimetoRepo.GetMimetoModuleIdByModuleName("KPI");

                JArray pages = JArray.Parse(prefs.PageFlags);
                for (int i = 0; i < pages.Count; i++)
                {
                    var page = pages[i];
                    // Entries that are not JSON objects, or that have no numeric mimetoModuleId,
                    // are skipped.
                    if (page == null || page.Type != JTokenType.Object) continue;
                    var moduleEntry = (JObject)page;

                    var mimetoModuleIdToken = moduleEntry["mimetoModuleId"];
                    if (mimetoModuleIdToken == null) continue;
                    if (mimetoModuleIdToken.Type != JTokenType.Integer && mimetoModuleIdToken.Type != JTokenType.Float) continue;
                    if ((int)mimetoModuleIdToken != kpiModuleId) continue;

                    var val = moduleEntry["SendNotificationOnCreate"];
                    // The first entry that matches decides the result; if it has no flag, any
                    // later matching entries are ignored and false is returned.
                    if (val == null) break;

                    if (val.Type == JTokenType.Boolean) return (bool)val;
                    // String values are parsed without regard to case, so "True" gives true; any
                    // other string stops the search with false.
                    if (val.Type == JTokenType.String && bool.TryParse((string)val, out var b)) return b;
                    break;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetSendNotificationOnCreateAsync");
            }

            return defaultValue;
        }

        /// <summary>
        /// Works the same way as the create check, but reads SendNotificationOnUpdate, so the two
        /// flags are set separately for each organisation.
        /// </summary>
        private async Task<bool> GetSendNotificationOnUpdateAsync(int orgId)
        {
            var defaultValue = false;
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var prefs = await orgRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);
                if (prefs == null || string.IsNullOrWhiteSpace(prefs.PageFlags)) return defaultValue;

                var mimetoRepo = new TaltetorRepo(_conn);
                int kpiModuleId = mimetoRepo.GetMimetoModuleIdByModuleName("KPI");

                JArray pages = JArray.Parse(prefs.PageFlags);
                for (int i = 0; i < pages.Count; i++)
                {
                    var page = pages[i];
                    if (page == null || page.Type != JTokenType.Object) continue;
                    var moduleEntry = (JObject)page;

                    var mimetoModuleIdToken = moduleEntry["mimetoModuleId"];
                    if (mimetoModuleIdToken == null) continue;
                    if (mimetoModuleIdToken.Type != JTokenType.Integer && mimetoModuleIdToken.Type != JTokenType.Float) continue;
                    if ((int)mimetoModuleIdToken != kpiModuleId) continue;

                    var val = moduleEntry["SendNotificationOnUpdate"];
                    if (val == null) break;

                    if (val.Type == JTokenType.Boolean) return (bool)val;
                    if (val.Type == JTokenType.String && bool.TryParse((string)val, out var b)) return b;
                    break;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetSendNotificationOnUpdateAsync");
            }

            return defaultValue;
        }

        /// <summary>
        /// Publishes a NSQ notification event when an existing KPI master is updated,
        /// targeting users whose role and site match the updated master configuration.
        /// </summary>
        private async Task PublishKpiMasterUpdatedAsync(int orgId, int masterId, string masterUid, string priority = "Low")
        {
            // Chooses recipients the same way as the create event; only the event name and the
            // UpdatedByName field differ.
            var roleDetails = _repo.GetUserKpiMasterRoles(orgId, masterId);
            var locationDetails = _repo.GetUserKpiMasterSites(orgId, masterId);

            var roleIds = (roleDetails?.Select(r => r.RoleId).Distinct().ToList()) ?? new List<int>();
            var locationIds = (locationDetails?.Select(s => s.SiteId).Distinct().ToList() ?? new List<int>());
            if (!roleIds.Any() || !locationIds.Any()) return;

            var userIdsForRoles = new HashSet<int>(_usersRepo.GetUsersIdByRoleIds(orgId, roleIds));
            var userIdsForLocation = new HashSet<int>(_usersRepo.GetUsersIdByLocationId(orgId, locationIds));
            var matchingUserIds = userIdsForRoles.Intersect(userIdsForLocation).ToList();
            if (!matchingUserIds.Any()) return;

            // A missing organisation still publishes, with an empty OrganisationName.
            var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
            var updatedByName = _usersRepo.GetUserNameById(_currentUserDetails.CurentUserId);

            var @event = new Event("NOTIFICATION_FOR_KPI_MASTER_UPDATED");
            @event.Add("OrgId", orgId);
            @event.Add("OrganisationName", org?.OrganisationName ?? string.Empty);
            @event.Add("RecipientIds", Newtonsoft.Json.JsonConvert.SerializeObject(matchingUserIds));
            @event.Add("KpiMasterId", masterId);
            @event.Add("KpiMasterUid", masterUid);
            @event.Add("UpdatedByName", updatedByName);
            @event.Add("Priority", priority);

            NsqHelper.AddToNSQ(@event, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>
        /// Returns average ratings grouped per KPI, with one entry per site.
        /// </summary>
        public async Task<BaseResponse> GetPlantMasterAverageRatings(int orgId, PlantKpiAverageReportFilterDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter or an empty KpiId list returns Fail with a message, and no query
                // is run.
                if (filter == null || filter.KpiId == null || !filter.KpiId.Any())
                {
                    response.Message = "Kpi Master not found for the given Id.";
                    return response;
                }
                var flatData = await _repo.GetPlantMasterAverageRatings(orgId, filter);

                var flat = flatData;

                var result = new PlantKpiAverageReportResponseDto();
                if (flat != null && flat.Any())
                {
                    // Groups on the KpiId and KpiName pair. Each flat row becomes one SiteRatings
                    // entry, and its average is passed through as the repository computed it.
                    result.KPIs = flat
                        .GroupBy(r => new { r.KpiId, r.KpiName })
                        .Select(g => new PlantKpiAverageKpiDto
                        {
                            KpiId = g.Key.KpiId,
                            KpiName = g.Key.KpiName,
                            SiteRatings = g.Select(x => new PlantKpiSiteAverageDto
                            {
                                SiteId = x.SiteId,
                                SiteName = x.SiteName,
                                AverageRating = x.AverageRating
                            }).ToList()
                        })
                        .ToList();
                }
                else
                {
                    // No data gives an empty KPI list rather than null, and the status is still
                    // Success.
                    result.KPIs = new List<PlantKpiAverageKpiDto>();
                }

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetPlantMasterAverageRatings");
                response.Status = ResponseStatus.Error;
                // Unlike the dropdown method, this returns a generic message; the details go only
                // to LogError.
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
    }
}

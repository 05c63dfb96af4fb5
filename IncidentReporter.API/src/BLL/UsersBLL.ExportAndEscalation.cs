/*
 * Builds CSV exports of users and of portal users, loads one user's full profile, and stores
 * per-division escalation settings for a user. Each export method scopes the filter to
 * organisations and sites, fills in derived text (job designations, roles, site names), turns the
 * rows into a DataTable, writes it to a local file named with the organisation's local time,
 * uploads that file to S3 and returns its relative path. The escalation methods expand each
 * configuration entry into one stored row per division, grouped by a shared ParentUuid. Along the
 * way they also make sure the user belongs to each of those divisions.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Returns Success with the exported file path, Fail when the filter matches no users, or
        /// Error with a generic message when any step throws. Only the first organisation id in the
        /// filter is used for site lookup, preferences, designations, incident sites and the
        /// timezone.
        /// </summary>
        public async Task<BaseResponse> ExportUsers(UsersFilter usersFilter)
        {
            var res = new BaseResponse(ResponseStatus.Success);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var _ptwRepo = new PtwRepo(_conn);
                var orgPreferences = new Dictionary<int, string>();
                // Permit preferences are only fetched when organisation ids are given; otherwise
                // the dictionary stays empty and every user falls back to empty preferences below.
                if (usersFilter.OrgId != null && usersFilter.OrgId.Any())
                {
                    orgPreferences = _repo.GetOrganisationPreferencesByOrgIds(usersFilter.OrgId);
                }
                if (usersFilter.LocationId == null || !usersFilter.LocationId.Any())
                {
                    // With no sites requested, the export is limited to the sites the current user
                    // can access in the first organisation.
                    usersFilter.LocationId = await _repo.GetSiteIdsByUserIdOrgId(_currentUserDetails.CurentUserId, usersFilter.OrgId.FirstOrDefault());
                }

                OrganisationPreferences preferences = await organisationRepo.GetOrganisationPreferences(usersFilter.OrgId.FirstOrDefault());

                var sectionMasterModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Users");
                // The section columns are exported only when the organisation's page flags turn on
                // "ShowSection" for the Users module; the flag defaults to false.
                usersFilter.IncludeSectionDetails = Utils.GetModuleScopedBooleanFlagFromPageFlags(preferences, sectionMasterModuleId, "ShowSection", false);

                var userDetail = _repo.GetUserDetailsWithPtwCompany(_currentUserDetails.CurentUserId, usersFilter.OrgId);
                var data = _repo.GetAllUsersByRole(usersFilter, userDetail).Users;

                // An empty result ends the export with Fail and no file is written or uploaded.
                if (data is null || data.Count == 0)
                {
                    res.Status = ResponseStatus.Fail;
                    return res;
                }

                // Incident sites for all users are fetched in one call and grouped by user id, so
                // the loop below only does dictionary lookups for them.
                var userIds = data.Select(x => x.Id!.Value).Distinct().ToList();
                var incidentSites = ( await _repo.GetIncidentSitesByUserIds(userIds, usersFilter.OrgId.FirstOrDefault()));

                var incidentSitesByUserId = incidentSites
                    .Where(x => x.UserId.HasValue)
                    .GroupBy(x => x.UserId!.Value)
                    .ToDictionary(g => g.Key, g => g.ToList());

                var newData = new List<UserDBO>();
                // GetAllUsersByRole can return several rows for the same user, one per role; this
                // loop enriches every row but keeps only the first of each run of adjacent rows
                // with the same id.
                for (int i = 0; i < data.Count; i++)
                {
                    PopulateSectionDetails(data[i]);
                    string jobDesignationNames = string.Empty;
                    data[i].JobDesignationIds = await _repo.GetJobDesignations(data[i].Id!.Value, usersFilter.OrgId.FirstOrDefault());
                    // The preferences are looked up by the user's own organisation; one with no
                    // permit preferences gets the empty ones, as GetAllUsers does.
                    var preferencesData = orgPreferences.TryGetValue(data[i].OrganisationId!.Value, out string prefJson)
                        ? JsonConvert.DeserializeObject<PtwPreferences>(prefJson)
                        : new PtwPreferences();
                    // Ids are mapped to display names only when the organisation defines permit
                    // role names.
                    if (preferencesData.PtwRoleNames != null && preferencesData.PtwRoleNames.Any())
                    {
                        ConvertJobDesignationNamesFromIds(data[i].JobDesignationIds, preferencesData.PtwRoleNames, out jobDesignationNames);
                    }
                    // A blank mapped result keeps whatever designation names the repository
                    // already returned for the row.
                    data[i].JobDesignationNames = !string.IsNullOrWhiteSpace(jobDesignationNames) ? jobDesignationNames : data[i].JobDesignationNames;

                    var currentUser = data[i];
                    string userRole = "";
                    var allRoles = new List<string> { };
                    // Collects the role of every row that shares this user's id, so a user listed
                    // twice as Admin and Manager gets Roles "Admin,Manager" on each of those rows,
                    // including the one kept for export.
                    for (int j = 0; j < data.Count; j++)
                    {
                        if (data[j].Id == currentUser.Id)
                        {
                            userRole = data[j].Role.ToString();
                            allRoles.Add(userRole);
                        }
                    }

                    var userSingleAllRole = string.Join(",", allRoles);
                    data[i].Roles = userSingleAllRole;

                    List<IncidentSitesDBO>? userSites = null;
                    // Users with no incident sites get an empty list and empty text rather than
                    // null; otherwise the site names are joined with commas, e.g. "North
                    // Yard,Depot".
                    if (currentUser.Id.HasValue && incidentSitesByUserId.TryGetValue(currentUser.Id.Value, out userSites))
                    {
                        currentUser.IncidentSites = userSites;
                        currentUser.IncidentSitesText = string.Join(",", userSites.Select(s => s.LocationName));
                    }
                    else
                    {
                        currentUser.IncidentSites = new List<IncidentSitesDBO>();
                        currentUser.IncidentSitesText = string.Empty;
                    }
                    currentUser.CompanyName = currentUser.CompanyName;

                    // A row is kept when it is the first one or its id differs from the previous
                    // row's, so duplicates collapse only if the query returns them next to each
                    // other.
                    if (i == 0)
                    {
                        newData.Add(currentUser);
                    }
                    else if (data[i - 1].Id != data[i].Id)
                    {
                        newData.Add(data[i]);
                    }
                }


                DataTable csvData = new DataTable();
                var sectionMasterModuleIdForExportKeys = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Users");
                // When the organisation exports all columns by default, the full column set is
                // used and the Designation column is added only if the caller listed "Designation"
                // in any letter case; otherwise only the requested columns are built.
                if (Utils.GetExportAllColumnsByDefaultFlag(preferences, sectionMasterModuleIdForExportKeys))
                {
                    csvData = ConvertUsersToDataTable(newData, usersFilter.IncludeSectionDetails, usersFilter.Column != null && usersFilter.Column.Contains("Designation", StringComparer.OrdinalIgnoreCase));
                }
                else
                {
                    csvData = ConvertUsersToDataTableAccordingToColumnGiven(newData, usersFilter.Column, usersFilter.IncludeSectionDetails);
                }


                // The file name's timestamp uses the organisation's local time, not UTC, formatted
                // with the configured file date format.
                string timezone = organisationRepo.GetTimeZoneByOrgId(usersFilter.OrgId.FirstOrDefault());
                DateTime timeNow = TimeConverter.LocalTime(DateTime.UtcNow, timezone);

                string directory = ConfigurationManager.AppSettings["USERS_EXPORTS_FOLDER"];
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                string relativePath = System.IO.Path.Combine(directory, $"{"TELMEVO_Users_"}{timeNow.ToString(dateFormat)}{".csv"}");
                // The relative path is mapped under the web application's root to get the physical
                // path for the local file, so this needs a current HTTP context.
                string path = System.Web.HttpContext.Current.Server.MapPath(System.IO.Path.Combine("~", relativePath));

                ExcelHelper.WriteDataToCSV(csvData, path);
                // The local file is written first and then uploaded under the same relative path,
                // which is the path returned to the caller.
                AttachmentsHelper.UploadFileToS3(path, relativePath);

                res.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = relativePath } 
                };
                return res;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportUsers");
                res.Message = "An unexpected error occurred.";
                res.Status = ResponseStatus.Error;
            }
            return res;
        }

        /// <summary>
        /// Builds a ", "-separated list of display names in the order of the ids. For each id it
        /// takes the first role whose RoleId matches, e.g. ids [3, 5] with roles 3 "Supervisor" and
        /// 5 "Issuer" give "Supervisor, Issuer". An id with no matching role adds null, which
        /// string.Join writes as an empty entry.
        /// </summary>
        private void ConvertJobDesignationNamesFromIds(List<int> jobDesignationIds, List<PtwPreferencesRoleDTO> roleNames, out string jobDesignationNames)
        {
            jobDesignationNames = string.Empty;

            var names = new List<string>();

            foreach (var jobDesignationId in jobDesignationIds)
            {
                names.Add(roleNames.Where(role => role.RoleId == jobDesignationId).Select(role => role.DisplayName).FirstOrDefault());
            }

            jobDesignationNames = string.Join(", ", names);
        }
        /// <summary>
        /// Produces one row per user, in input order, with eight fixed text columns whose names are
        /// the CSV headers.
        /// </summary>
        private DataTable ConvertPortalUsersToDataTable(List<UserDBO> users)
        {
            DataTable dt = new DataTable();

            dt.Columns.Add("Organization");
            dt.Columns.Add("First Name");
            dt.Columns.Add("Last Name");
            dt.Columns.Add("Email ID");
            dt.Columns.Add("Mobile Number");
            dt.Columns.Add("WhatsApp Number");
            dt.Columns.Add("User Type");
            dt.Columns.Add("Ticket Sites");

            var dateTimeFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            DataRow dr = null;

            for (int i = 0; i < users.Count; i++)
            {
                dr = dt.NewRow();
                dr["Organization"] = users[i].OrganisationName;
                dr["First Name"] = users[i].FirstName;
                dr["Last Name"] = users[i].LastName;
                dr["Email ID"] = users[i].Email;
                dr["Mobile Number"] = users[i].MobileNumber;
                dr["WhatsApp Number"] = users[i].WhatsAppNumber;
                dr["User Type"] = users[i].Role;
                dr["Ticket Sites"] = users[i].IncidentSitesText;

                dt.Rows.Add(dr);
            }

            return dt;
        }

        /// <summary>
        /// Exports one page of portal users to CSV. It returns Success with the file path, Fail
        /// when the page is empty, or Error with a generic message when any step throws.
        /// </summary>
        public BaseResponse ExportPortalUsers(UsersFilter usersFilter)
        {
            var response = new BaseResponse(ResponseStatus.Success);

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                int totalCount = 0;
                var data = new List<UserDBO>();

                // A missing filter becomes a default one, and missing organisation ids default to
                // every organisation the current user owns.
                if (usersFilter is null)
                {
                    usersFilter = new UsersFilter();
                }
                if (usersFilter.OrgId == null)
                {
                    usersFilter.OrgId = _currentUserDetails.OwnedOrgs;
                }
                // Any requested organisation the current user does not own is dropped, so an
                // export can never reach beyond the caller's organisations.
                usersFilter.OrgId = _currentUserDetails.OwnedOrgs.Intersect(usersFilter.OrgId).ToList();
                if (usersFilter.LocationId == null || !usersFilter.LocationId.Any())
                {
                    var incidentRepo = new IncidentsRepo(_conn);
                    // Sites default to those the current user can access in the first remaining
                    // organisation.
                    usersFilter.LocationId = incidentRepo.GetUserAccessibleSites(usersFilter.OrgId.FirstOrDefault(), _currentUserDetails.CurentUserId);
                }


                // The page size is capped at MAX_PAGE_LIMIT, and the page number is turned into a
                // row offset: page 3 with limit 50 gives offset 100, and page 1 gives 0.
                usersFilter.PageLimit = usersFilter.PageLimit > maxPageLimit ? maxPageLimit : usersFilter.PageLimit;
                usersFilter.PageNumber = (usersFilter.PageNumber - 1) * usersFilter.PageLimit;

                // totalCount is filled by the repository but not used by the export.
                data = _repo.GetPortalUsers(_currentUserDetails.OwnedOrgs, usersFilter, out totalCount);

                if (data is null || data.Count == 0)
                {
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                for (int i = 0; i < data.Count; i++)
                {
                    List<string> incSite = new List<string>();
                    // Incident sites are loaded per user without an organisation scope, and their
                    // names are joined with commas into the Ticket Sites column.
                    data[i].IncidentSites = _repo.GetIncidentSiteByUserId(data[i].Id.Value);
                    for (int j = 0; j < data[i].IncidentSites.Count; j++)
                    {
                        incSite.Add(data[i].IncidentSites[j].LocationName);
                    }
                    data[i].IncidentSitesText = string.Join(",", incSite);
                }

                DataTable csvData = ConvertPortalUsersToDataTable(data);

                string timezone = orgRepo.GetTimeZoneByOrgId(usersFilter.OrgId.FirstOrDefault());
                DateTime timeNow = TimeConverter.LocalTime(DateTime.UtcNow, timezone);

                string directory = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The file name follows the same scheme as the users export, but with a
                // portal-users prefix and the EXPORTS_FOLDER setting.
                string relativePath = System.IO.Path.Combine(directory, $"{"TELMEVO_PortalUsers_"}{timeNow.ToString(dateFormat)}{".csv"}");
                string path = System.Web.HttpContext.Current.Server.MapPath(System.IO.Path.Combine("~", relativePath));

                ExcelHelper.WriteDataToCSV(csvData, path);
                AttachmentsHelper.UploadFileToS3(path, relativePath);

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = relativePath }
                };

                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportPortalUsers");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Loads a user and attaches related data. It returns Error with HTTP 404 when the id is
        /// unknown, Error with a generic message when anything throws, and Success only after every
        /// lookup has completed.
        /// </summary>
        public async Task<BaseResponse> GetById(int id, int? orgid = null)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var data = _repo.GetUserById(id);
                if (data is null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = string.Format("User not found for this ID: {0}", id);
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // With an organisation id, sites, escalation config and departments are scoped to
                // that organisation; without one, sites and escalation notifications are loaded
                // unscoped and departments are left unset.
                if (orgid.HasValue)
                {
                    data.IncidentSites = await _repo.GetIncidentSiteByUserIdOrgId(id, orgid);
                    data.EscalateConfig = GetEscalateConfigForUser(id, orgid.Value);
                    data.Departments = new InspectionsRepo(_conn).GetUserDepartments(id, orgid.Value);
                }
                else
                {
                    data.IncidentSites = _repo.GetIncidentSiteByUserId(id);
                    data.EscalateConfig = _repo.GetEscalateNotificationsByUserId(id);
                }


                data.Incidents = new IncidentsRepo(_conn).GetIncidentsIfUserInvolved(id);
                // The four visibility and notification flags are copied only when a flags record
                // exists; otherwise the user's own values stay as loaded.
                var flagsData = _repo.GetPtwAndTicketFlags(id, orgid);
                if (flagsData is not null)
                {
                    data.ShowAllIncidents = flagsData.ShowAllIncidents;
                    data.SeeAllInspections = flagsData.SeeAllInspections;
                    data.SeeAllPtws = flagsData.SeeAllPtws;
                    data.ReceiveAllPtwNotifications = flagsData.ReceiveAllPtwNotifications;
                }
                data.UserMultiplePhotos = _repo.GetUserMultiplePhotos(id);
                response.Data = new BaseResponseData { User = data };
                response.Status = ResponseStatus.Success;

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetById");
            }
            return response;
        }

        /// <summary>
        /// Stores each entry as one escalation row per division id, and all rows from one entry
        /// share a freshly generated ParentUuid. An entry with DivisionIds [4, 6] therefore inserts
        /// two rows with the same uuid. A null or empty list stores nothing, and the list is
        /// returned as given.
        /// </summary>
        public List<EscalateDBO> CreateEscalateConfigByUserId(int userId, List<EscalateDBO> escalateConfig)
        {
            var divisionRepo = new DivisionsRepo(_conn);
            if (escalateConfig is not null && escalateConfig.Count > 0)
            {
                foreach (var x in escalateConfig)
                {
                    string uuid = Guid.NewGuid().ToString();
                    foreach (var y in x.DivisionIds)
                    {
                        var escalateMaster = new EscalateDBO
                        {
                            DivisionId = y,
                            Days = x.Days,
                            Hrs = x.Hrs,
                            Min = x.Min,
                            UserId = userId,
                            NotificationTypeIds = x.NotificationTypeIds,
                            ParentUuid = uuid,
                        };
                        divisionRepo.InsertEscalateMasterForUser(escalateMaster);
                        // After inserting the escalation row, the user is added as a member of the
                        // division unless a field-staff record with a user id already exists, so
                        // repeated divisions do not create duplicate memberships.
                        var existingFieldUser = divisionRepo.GetDivisionFieldStaffByUserIdAndDivisionId(userId, y);
                        if (existingFieldUser is not null && existingFieldUser.UserId is not null)
                        {
                            continue;
                        }
                        var userDivision = new UserDivisionDBO()
                        {
                            DivisionId = y,
                            UserId = userId
                        };
                        divisionRepo.CreateDivisionUsers(new List<UserDivisionDBO>() { userDivision });
                    }
                }
            }
            return escalateConfig;
        }

        /// <summary>
        /// Replaces all of the user's escalation rows. A non-empty list deletes the existing rows
        /// and reinserts one row per division per entry; an empty list only deletes; null changes
        /// nothing. Division memberships are only ever added here, never removed.
        /// </summary>
        public List<EscalateDBO> UpdateEscalateConfigByUserId(int userId, List<EscalateDBO> escalateConfig)
        {
            var divisionRepo = new DivisionsRepo(_conn);
            if (escalateConfig is not null && escalateConfig.Count > 0)
            {
                divisionRepo.DeleteEscalateMasterByUserId(userId);
                foreach (var x in escalateConfig)
                {
                    // An entry without a ParentUuid gets a new one written onto the entry itself,
                    // so the returned list carries it. An entry that already has one keeps it, so
                    // rows from the same entry stay grouped across updates, and its CreatedOn is
                    // set to the current UTC time.
                    if (x.ParentUuid is null)
                    {
                        x.ParentUuid = Guid.NewGuid().ToString();
                    }
                    else
                    {
                        x.CreatedOn = DateTime.Now.ToUniversalTime();
                    }
                    foreach (var y in x.DivisionIds)
                    {
                        var escalateMaster = new EscalateDBO
                        {
                            DivisionId = y,
                            Days = x.Days,
                            Hrs = x.Hrs,
                            Min = x.Min,
                            UserId = userId,
                            NotificationTypeIds = x.NotificationTypeIds,
                            ParentUuid = x.ParentUuid
                        };
                        divisionRepo.InsertEscalateMasterForUser(escalateMaster);
                        // As in CreateEscalateConfigByUserId, a division membership is created
                        // only when no field-staff record with a user id exists for this user and
                        // division.
                        var existingFieldUser = divisionRepo.GetDivisionFieldStaffByUserIdAndDivisionId(userId, y);
                        if (existingFieldUser is not null && existingFieldUser.UserId is not null)
                        {
                            continue;
                        }
                        var userDivision = new UserDivisionDBO()
                        {
                            DivisionId = y,
                            UserId = userId
                        };
                        divisionRepo.CreateDivisionUsers(new List<UserDivisionDBO>() { userDivision });
                    }
                }
            }
            else if (escalateConfig is not null && escalateConfig.Count == 0)
            {
                divisionRepo.DeleteEscalateMasterByUserId(userId);
            }
            return escalateConfig;
        }
    }
}

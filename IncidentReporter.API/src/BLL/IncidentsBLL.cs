/*
 * Lists incidents for one or more organisations and turns a raw filter into a filled-in page of
 * results. Get checks the organisation ids, applies filters, caps the page size and turns the page
 * number into a row offset. It then shifts the date bounds from the first organisation's time zone
 * to UTC and may limit divisions by the user's role. It fetches the page through IncidentsRepo and
 * adds per-incident details, checklist columns and hazard filter info. Any exception is logged and
 * returned as an Error response. A static lookup maps module names to category table and column
 * names, and ExportIncidents wraps an export request into a filter for its overload.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using System.Data;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        private IncidentsRepo _repo;
        private DivisionsRepo _divisionRepo;
        private NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private RequestParams _currentUserDetails;
        private string _connectionString;
        /// <summary>
        /// One connection object built from the connection string; TaskRepo and the
        /// OrganisationRepo created in Get both receive this same instance.
        /// </summary>
        private MySqlConnection _conn;
        private TaskBLL _taskBLL;
        /// <summary>
        /// Set only by the constructor that takes user details; the other constructor leaves it
        /// null.
        /// </summary>
        readonly TaskRepo _taskRepo;

        /// <summary>
        /// Maps a module name to the table and the id, name and organisation columns that hold its
        /// categories. Keys match case-insensitively, so "inspections" finds the "Inspections"
        /// entry. Assets is the one entry whose organisation column is org_id. Because the
        /// initializer calls Add, a duplicate key throws when the type is first initialised.
        /// </summary>
        internal static readonly Dictionary<string, ModuleMetaConfig> _moduleMetaByName
            = new Dictionary<string, ModuleMetaConfig>(
                StringComparer.OrdinalIgnoreCase)
            {
                { "Incident Management", new ModuleMetaConfig {
                      Table  = "incident_management_incident_categories",
                      IdCol  = "id", NameCol = "category_name", OrgCol = "organisation_id" } },

                { "Work Permit", new ModuleMetaConfig {
                      Table  = "work_permit_categories",
                      IdCol  = "id", NameCol = "category_name", OrgCol = "organisation_id" } },

                { "Inspections", new ModuleMetaConfig {
                      Table  = "inspection_types",
                      IdCol  = "id", NameCol = "inspection_type", OrgCol = "organisation_id" } },

                { "Audit Management", new ModuleMetaConfig {
                      Table  = "audit_types",
                      IdCol  = "id", NameCol = "name", OrgCol = "organisation_id" } },

                { "MOC", new ModuleMetaConfig {
                      Table  = "moc_categories",
                      IdCol  = "id", NameCol = "category_name", OrgCol = "organisation_id" } },

                { "Safety Kaizen", new ModuleMetaConfig {
                      Table  = "safety_kaizen_categories",
                      IdCol  = "id", NameCol = "category_name", OrgCol = "organisation_id" } },

                { "HIRA", new ModuleMetaConfig {
                      Table  = "risk_assessment_types",
                      IdCol  = "id", NameCol = "name", OrgCol = "organisation_id" } },

                { "Health", new ModuleMetaConfig { 
                      Table  = "health_type", 
                      IdCol  = "id", NameCol = "health_type_name", OrgCol = "organisation_id" } },

                { "Assets", new ModuleMetaConfig {
                      Table  = "asset_types",
                      IdCol  = "id", NameCol = "asset_type", OrgCol = "org_id" } },

                { "Tasks", new ModuleMetaConfig { 
                      Table  = "task_categories", 
                      IdCol = "id", 
                      NameCol = "name", 
                      OrgCol = "organisation_id" } },

                { "Tickets", new ModuleMetaConfig {
                      Table  = "organisation_divisions", 
                      IdCol = "id", 
                      NameCol = "division_name", 
                      OrgCol = "organisation_id" } },

                { "Library", new ModuleMetaConfig {
                      Table  = "library_categories",
                      IdCol  = "id", NameCol = "name", OrgCol = "organisation_id" } },

                { "Investigation", new ModuleMetaConfig {
                      Table  = "incident_management_investigation_category", 
                      IdCol  = "id", NameCol = "category_name", OrgCol = "organisation_id" } }
            };

        /// <summary>
        /// Maps error codes to user-facing messages. Lookups use the default case-sensitive
        /// comparer, so a code must match exactly, slash included.
        /// </summary>
        public Dictionary<string, string> IncidentErrors = new Dictionary<string, string>()
        {
            { "MISSING_MANDATORY_VALUES","Division/ Site/ Created/ Reported by/ Latitude/ Longitude are mandatory values" },
            { "INVALID_ORGANISATION" , "Please enter correct organisation in route" },
            { "INCIDENT_LIMITS_REACHED", "The incident limit for this month is over" } ,
            { "INVALID_LATITUDE/LONGITUDE","Please enter valid Latitude/Longitude values" },
            { "INVALID_INCIDENT_TYPE","Please enter valid Division Name" },
            { "INVALID_SITE" , "Please enter valid Site Name"},
            { "INVALID_COUNTRY_CODE/PHONE_NUMBER", "Please enter valid user details (country code, phone number, reported by)" },
            { "INVALID_USER","Please enter valid user data"},
            { "INVALID_DIVISION","Please enter a valid division"}
        };

        /// <summary>
        /// Creates the repositories and TaskBLL from the same connection string and keeps the
        /// caller's details, which Get reads for the current user id.
        /// </summary>
        public IncidentsBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            // The connection is only constructed here; nothing in this class opens it.
            _conn = new MySqlConnection(_connectionString);
            _repo = new IncidentsRepo(connectionString);
            _divisionRepo = new DivisionsRepo(connectionString);
            _currentUserDetails = currentUserDetails;
            _taskRepo = new TaskRepo(_conn);
            _taskBLL = new TaskBLL(_connectionString, _currentUserDetails);
           
        }

        /// <summary>
        /// Leaves _currentUserDetails, _taskRepo and _taskBLL null, so Get needs the other
        /// constructor whenever the filter has no division ids, because that path reads the current
        /// user id.
        /// </summary>
        public IncidentsBLL(string connectionString)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new IncidentsRepo(connectionString);

            _divisionRepo = new DivisionsRepo(connectionString);

        }
        public async Task<BaseResponse> Get(IncidentsFilter objIncidentFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);

            try
            {
                // Convert.ToInt32 turns a missing setting into 0, which then caps every positive
                // page limit to 0. A non-numeric value throws and ends in the catch below.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);

                int recordCount = 0;

                if (objIncidentFilter == null)
                {
                    objIncidentFilter = new IncidentsFilter();
                }

                if (objIncidentFilter.OrgId == null)
                {
                    // Status stays Success here; only the message tells the caller the
                    // organisation id is missing.
                    response.Message = "Organisation Id is required.";
                    return response;
                }

                List<IncidentDBO> data = null;

                // An empty organisation list returns an empty page with a count of 0 and skips
                // every query.
                if (!objIncidentFilter.OrgId.Any())
                {
                    data = new List<IncidentDBO>();
                    response.Data = new BaseResponseData { Incidents = data, TotalNumberOfRecords = recordCount };
                    return response;
                }

                // Apply filters
                objIncidentFilter = await ApplyFiltersAsync(objIncidentFilter);

                // Limit pageSize with max limit
                objIncidentFilter.PageLimit = (objIncidentFilter.PageLimit > maxPageLimit) ? maxPageLimit : objIncidentFilter.PageLimit;
                // Turns the 1-based page number into a row offset. For example, page 3 with limit
                // 20 gives (3 - 1) * 20 = 40, and page 1 gives 0. From here on, PageNumber holds
                // an offset.
                objIncidentFilter.PageNumber = (objIncidentFilter.PageNumber - 1) * objIncidentFilter.PageLimit;

                var _orgRepo = new OrganisationRepo(_conn);

                // Only the first organisation's time zone is used, even when several organisations
                // are queried. An unknown zone id makes FindSystemTimeZoneById throw, which ends
                // in the catch.
                var empTimeZone = _orgRepo.GetTimeZoneByOrgId(objIncidentFilter.OrgId.FirstOrDefault());

                TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(empTimeZone);

                // Convert StartDate from the organisation's time zone to UTC
                if (objIncidentFilter.StartDate != null)
                {
                    var startDate = ((DateTime)objIncidentFilter.StartDate).Date;
                    // Drops the time of day and reads the date as midnight in the organisation's
                    // zone. For example, midnight at UTC+05:30 becomes 18:30 UTC on the previous
                    // day.
                    objIncidentFilter.StartDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(startDate, DateTimeKind.Unspecified), tz);
                }

                // Convert EndDate from the organisation's time zone to UTC
                if (objIncidentFilter.EndDate != null)
                {
                    var endDate = ((DateTime)objIncidentFilter.EndDate).Date;
                    // Next midnight minus one tick gives 23:59:59.9999999 local time, so the whole
                    // end day is included before converting to UTC.
                    objIncidentFilter.EndDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(endDate.AddDays(1).AddTicks(-1), DateTimeKind.Unspecified), tz);
                }
                UsersRepo _usersRepo = new UsersRepo(_connectionString);
                List<int> divisionList = new List<int>();
                bool defaultFunction = true;
                // Role-based division limits apply only when the caller asked for no divisions.
                if (objIncidentFilter.DivisionId == null || objIncidentFilter.DivisionId.Count == 0)
                {
                    foreach (int orgId in objIncidentFilter.OrgId)
                    {
                        bool isAppUserOnly = _usersRepo.IsAppUser(_currentUserDetails.CurentUserId, orgId);
                        bool showAllIncidents = await _usersRepo.GetShowAllIncidentsFlag(_currentUserDetails.CurentUserId, orgId);
                        
                      
                        // Only a user who is an app user in this organisation and has the show-all
                        // flag set gets their role's divisions added. Divisions from several
                        // organisations are appended without removing duplicates.
                        if (isAppUserOnly && showAllIncidents)
                        {
                            List<int> divisionIdList = _repo.GetDivisionIdByRoleIdUserId(_currentUserDetails.CurentUserId, orgId);
                            divisionList.AddRange(divisionIdList);
                            defaultFunction = false;
                        }
                    }
                }
                // Both branches run the same query; the only difference is that the filter's
                // divisions are replaced by the collected list when any organisation matched.
                if (!defaultFunction)
                {
                    objIncidentFilter.DivisionId = divisionList;
                    data = _repo.Get(objIncidentFilter, out recordCount);
                }
                else
                {
                    data = _repo.Get(objIncidentFilter, out recordCount);
                }

                var incidentIdsInResponse = data.Select(incident => (int)incident.Id).ToList();
                // Assigned users for the whole page come from one call, keyed by incident id; an
                // empty page gets an empty dictionary instead.
                var assignedUsersDict = (data != null && data.Any())
                                        ? _repo.GetAssignedUsersByIncidentIds(incidentIdsInResponse)
                                        : new Dictionary<int, List<string>>();

                // Checklist answers for all incidents on this page
                var checklistResponse = _repo.GetChecklistResponseColumnData(incidentIdsInResponse);

                // Each incident on the page triggers several more repository calls: activities,
                // assets, description checklist id and description answer.
                for (int i = 0; data != null && i < data.Count(); i++)
                {
                    IncidentDBO incident = data[i];

                    // Map IncidentStatusPosition to the IncidentStatus enum if not already mapped
                    if (incident.IncidentStatus == null && Enum.IsDefined(typeof(IncidentStatus), incident.IncidentStatusPosition))
                    {
                        incident.IncidentStatus = (IncidentStatus)incident.IncidentStatusPosition;
                    }
                    // ── Activities ────────────────────────────────────────────────────────
                    List<ActivityDBO> activities = _repo.GetActivitiesByIncidentId((int)incident.Id);
                    incident.Activities = activities;
                    // The flat comment string from the query is wrapped so the response carries it
                    // as an object.
                    incident.LatestComment = new IncidentHistoryCommentDBO()
                    {
                        Comments = incident.LatestCommentString
                    };

                    incident.TaskCount = incident.TaskCount;                    // ── Assets ────────────────────────────────────────────────────────────
                    incident.Assets = _repo.GetAssetIdsByIncidentId(incident.Id);

                    // ── Description ───────────────────────────────────────────────────────
                    incident.CheckListId = _repo.GetCheckListDescriptionIdByDivisionId((int)incident.DivisionId, "Description");

                    incident.Description = _repo.GetIncidentDescriptionAnswer((int)incident.Id, incident.CheckListId);

                    // Incidents with no assigned users keep their default name list and string.
                    if (assignedUsersDict.ContainsKey((int)incident.Id))
                    {
                        incident.AssignedToUserNames = assignedUsersDict[(int)incident.Id];
                        incident.AssignedToUserNamesString = string.Join(", ", incident.AssignedToUserNames);
                    }
                }

                // Dynamic column names come only from the first organisation's checklists.
                var dynamicCols = await _repo.GetDynamicColumnNamesFromChecklists(objIncidentFilter.OrgId.FirstOrDefault());
                var filterData = AttachChecklistColumns(data, checklistResponse, dynamicCols);

                var responseData = new BaseResponseData()
                {
                    Incidents = data,
                    DynamicColumnNames = filterData
                };

                // Hazard filter metadata
                responseData.HazardCategoryFilterInfo = await GetHazardCategoryFilterInfoAsync(objIncidentFilter.OrgId.FirstOrDefault());

                // Because PageNumber is now an offset, the total is returned when the limit or the
                // offset is positive. For example, limit 0 on page 1 gives offset 0, so no total
                // is sent.
                if ((objIncidentFilter.PageNumber > 0) || (objIncidentFilter.PageLimit > 0))
                {
                    responseData.TotalNumberOfRecords = recordCount;
                }

                response.Data = responseData;
            }
            catch (Exception ex)
            {
                // Every exception becomes a generic Error response, and the details are logged
                // under the name "Get".
                LogError(ex, null, "Get");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        public async Task<BaseResponse> ExportIncidents(ExportIncidentsRequest request)
        {
            // Builds a filter that carries only the requested column and passes it with the
            // original request to the two-argument overload.
            return await ExportIncidents(new ExportIncidentsFiltler {
                        Column=request.Column
            }, request);
        }
    }
}

/*
 * Builds the CSV export of an organisation's tickets. ApplyFiltersAsync narrows the incoming
 * filter to the caller's sites and, when hazard categories are requested, to the organisation's
 * hazard checklist. It reads that setting through GetHazardCategoryFilterInfoAsync from the
 * organisation's page flags JSON. ExportIncidents runs those filters first, then clears paging and
 * converts the date range to UTC. It then loads and enriches the tickets, writes them as a CSV,
 * uploads it and returns its relative path. All three methods share the class's _repo, _conn and
 * _currentUserDetails.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// Narrows the ticket filter to what the current user may see: with no site filter, the
        /// user's sites; the hazard category filter only where the organisation enables it. It
        /// mutates and returns the same filter instance.
        /// </summary>
        public async Task<IncidentsFilter> ApplyFiltersAsync(IncidentsFilter objIncidentFilter)
        {
            // Only the first organisation id is used; an empty list yields 0 here, so
            // ExportIncidents rejects that case before calling.
            int orgId = objIncidentFilter.OrgId.FirstOrDefault();
            objIncidentFilter.CurrentUserId = _currentUserDetails.CurentUserId;

            // A non-empty site list is left exactly as supplied; only a null or empty one is
            // filled with the current user's sites.
            if (objIncidentFilter.LocationId == null || !objIncidentFilter.LocationId.Any())
            {
                var userInfo = await _repo.GetUserAccessInfoAsync(_currentUserDetails.CurentUserId, orgId, _conn);
                objIncidentFilter.LocationId = userInfo.UserSiteIds.ToList();
            }

            // The organisation setting is read only when categories were asked for, so otherwise
            // ApplyHazardCategoryFilter keeps its incoming value.
            if (objIncidentFilter.HazardCategories != null && objIncidentFilter.HazardCategories.Any())
            {
                var hazardFilter = await GetHazardCategoryFilterInfoAsync(orgId);
                objIncidentFilter.ApplyHazardCategoryFilter = hazardFilter.IsEnabled;
                // If the filter is enabled but has no checklist id, HazardCategoryChecklistIds is
                // left unchanged.
                if (hazardFilter.IsEnabled && hazardFilter.ChecklistId.HasValue)
                {
                    objIncidentFilter.HazardCategoryChecklistIds = new List<long> { hazardFilter.ChecklistId.Value };
                }
            }

            return objIncidentFilter;
        }

        /// <summary>
        /// The Tickets page flags' hazard category filter of the organisation: whether it is
        /// enabled (EnableHazardCategoryFilter) and its checklist question and id
        /// (HazardCategoryFilterConfig). Disabled when the organisation has no such flags.
        /// </summary>
        public async Task<HazardCategoryFilterInfo> GetHazardCategoryFilterInfoAsync(int orgId)
        {
            var info = new HazardCategoryFilterInfo();
            var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
            // No preferences or blank flags return the default-constructed info.
            if (preferences == null || string.IsNullOrWhiteSpace(preferences.PageFlags))
            {
                return info;
            }

            // Non-object entries are skipped, and the first object whose flag parses as a boolean
            // decides the result, even when it is false. For example, in
            // [{"X":1},{"EnableHazardCategoryFilter":"true",...}] the second entry wins and later
            // entries are ignored.
            foreach (var item in JArray.Parse(preferences.PageFlags).OfType<JObject>())
            {
                if (item["EnableHazardCategoryFilter"] != null
                    && bool.TryParse(item["EnableHazardCategoryFilter"].ToString(), out bool isEnabled))
                {
                    info.IsEnabled = isEnabled;
                    // A missing config leaves both the question and the id null while IsEnabled
                    // still holds the flag.
                    var config = item["HazardCategoryFilterConfig"]?.ToObject<HazardCategoryFilterConfig>();
                    info.ChecklistQuestion = config?.ChecklistQuestion;
                    info.ChecklistId = config?.ChecklistId;
                    break;
                }
            }
            return info;
        }

        /// <summary>
        /// Writes the tickets matching the request's filter (all pages) to a CSV file with the
        /// columns named in exportFilter, and returns the file's path.
        /// </summary>
        public async Task<BaseResponse> ExportIncidents(ExportIncidentsFiltler exportFilter, ExportIncidentsRequest request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || request.OrgId == null || !request.OrgId.Any())
                {
                    response.Message = "Organisation Id is required.";
                    return response;
                }
                int orgId = request.OrgId.FirstOrDefault();

                // The cast holds because ApplyFiltersAsync returns the very instance passed in.
                request = (ExportIncidentsRequest)await ApplyFiltersAsync(request);
                // Paging is cleared after filtering so the export is not limited to a caller's
                // page.
                request.PageNumber = 0;
                request.PageLimit = 0;

                var orgRepo = new OrganisationRepo(_conn);
                string timezone = orgRepo.GetTimeZoneByOrgId(orgId);
                // An unknown time zone id throws here and ends in the Error response below.
                TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(timezone);
                // Dates are read as whole calendar days in the organisation's zone. For UTC+10, a
                // start of the 5th becomes 14:00 UTC on the 4th, and an end of the 5th becomes
                // 13:59:59.9999999 UTC on the 5th. The Unspecified kind is needed because
                // ConvertTimeToUtc rejects a Local or Utc kind that does not match the source
                // zone.
                if (request.StartDate != null)
                    request.StartDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(((DateTime)request.StartDate).Date, DateTimeKind.Unspecified), tz);
                if (request.EndDate != null)
                    request.EndDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(((DateTime)request.EndDate).Date.AddDays(1).AddTicks(-1), DateTimeKind.Unspecified), tz);

                List<IncidentDBO> incidents = _repo.Get(request, out int recordCount);
                var incidentIds = incidents.Select(incident => (int)incident.Id).ToList();
                var assignedUsers = _repo.GetAssignedUsersByIncidentIds(incidentIds);
                // Attachments are fetched only when there are tickets, and each ticket then keeps
                // those whose IncidentId matches its own.
                var attachments = incidentIds.Any() ? _repo.GetIncidentAttachments(incidentIds) : new List<IncidentAttachmentDBO>();
                foreach (IncidentDBO incident in incidents)
                {
                    if (assignedUsers.ContainsKey((int)incident.Id))
                        incident.AssignedToUserNames = assignedUsers[(int)incident.Id];
                    incident.IncidentAttachments = attachments.Where(a => a.IncidentId == incident.Id).ToList();
                    if (incident.DivisionId.HasValue)
                    {
                        // Tickets with a division get their description from the answer to that
                        // division's "Description" checklist item, which costs two repository
                        // calls per ticket.
                        int descriptionId = _repo.GetCheckListDescriptionIdByDivisionId((int)incident.DivisionId, "Description");
                        incident.Description = _repo.GetIncidentDescriptionAnswer((int)incident.Id, descriptionId);
                    }
                }

                var dynamicColumns = await _repo.GetDynamicColumnNamesFromChecklists(orgId);
                // The property names that come back carry the checklist-derived columns into the
                // table builder.
                var propertyNames = AttachChecklistColumns(incidents, _repo.GetChecklistResponseColumnData(incidentIds), dynamicColumns);

                var taltetorRepo = new TaltetorRepo(_conn);
                string ticketName = taltetorRepo.GetCustomNameForModuleByModuleName(orgId, "Tickets");
                string taskName = taltetorRepo.GetCustomNameForModuleByModuleName(orgId, "Tasks");
                // An organisation without a custom module name gets "Ticket" and "Task" as labels;
                // "Department" is always fixed.
                DataTable dataTable = ConvertIncidentsToDataTableWithCustomColumns(incidents, exportFilter,
                    string.IsNullOrWhiteSpace(ticketName) ? "Ticket" : ticketName, "Department",
                    string.IsNullOrWhiteSpace(taskName) ? "Task" : taskName, propertyNames);

                DateTime localDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timezone);
                // The name is stamped with the organisation's local time in the configured format
                // and kept relative for the upload and the response.
                string fileName = Path.Combine(ConfigurationManager.AppSettings["INCIDENTS_EXPORTS_FOLDER"],
                    string.Format("IR365_Incidents_{0}{1}", localDateTime.ToString(ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"]), ".csv"));
                // MapPath needs HttpContext.Current, so this works only while an HTTP request is
                // being served.
                string exportedFilePhysicalPath = HttpContext.Current.Server.MapPath(Path.Combine("~", fileName));
                Directory.CreateDirectory(Path.GetDirectoryName(exportedFilePhysicalPath));
                ExcelHelper.WriteDataToCSV(dataTable, exportedFilePhysicalPath);
                AttachmentsHelper.UploadFileToS3(exportedFilePhysicalPath, fileName);

                response.Status = ResponseStatus.Success;
                // The caller receives the relative file name, not the physical server path.
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = fileName }
                };
            }
            catch (Exception ex)
            {
                // Any exception becomes an Error with a generic message, unlike the earlier
                // validation failure, which returns Fail.
                LogError(ex, null, "ExportIncidents");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
    }
}

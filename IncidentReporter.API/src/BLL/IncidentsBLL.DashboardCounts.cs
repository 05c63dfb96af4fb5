/*
 * Builds the dashboard ticket counts for one site or for several sites of an organisation, keeps a
 * ticket's linked task in step with the ticket, and picks the user names shown as holding a
 * ticket. Both count methods load the organisation's incident statuses and convert the requested
 * date range from the organisation's time zone to UTC through ApplyDateFilters. They then query
 * the repository, switching to safety alert counts limited to the "Safety Alerts" categories when
 * the organisation's safety alert V2 flag is on. Exceptions are caught, logged and returned as an
 * Error response rather than thrown.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Transactions;
namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {

        #region Tickets/Incidents

        /// <summary>
        /// Copies the count for each of six status positions from the supplied rows, but only for
        /// positions the organisation has configured. Unconfigured positions keep the DTO's
        /// default. For example, rows Open=5 and Closed=2 for an organisation with only Open
        /// configured give OpenStatusCount 5 and leave ClosedStatusCount untouched.
        /// </summary>
        public TicketStatusCountDTO GetTicketStatusCount(List<IncidentStatusCountDTO> incidentStatusCountData, int orgId)
        {
            TicketStatusCountDTO ticketStatusCountDTO = new TicketStatusCountDTO();

            // Null or empty input returns an empty DTO without reading the organisation's
            // statuses.
            if (incidentStatusCountData == null || !incidentStatusCountData.Any())
            {
                return ticketStatusCountDTO;
            }

            var incidentStatus = _repo.GetIncidentStatusesByOrgId(orgId);

            if (incidentStatus.Any())
            {
                if (incidentStatus.Any(s => s.Position == (int)IncidentStatus.Open))
                {
                    // FirstOrDefault takes the first row with this position, so later duplicate
                    // rows are ignored. A configured position with no row gets Count's default
                    // value.
                    ticketStatusCountDTO.OpenStatusCount = incidentStatusCountData
                        .Where(ticketStatus => ticketStatus.StatusPosition == (int)IncidentStatus.Open)
                        .Select(statusCount => statusCount.Count).FirstOrDefault();
                }

                if (incidentStatus.Any(s => s.Position == (int)IncidentStatus.Resolved))
                {
                    ticketStatusCountDTO.ResolvedStatusCount = incidentStatusCountData
                        .Where(ticketStatus => ticketStatus.StatusPosition == (int)IncidentStatus.Resolved)
                        .Select(statusCount => statusCount.Count).FirstOrDefault();
                }

                if (incidentStatus.Any(s => s.Position == (int)IncidentStatus.Assigned))
                {
                    ticketStatusCountDTO.AssignedStatusCount = incidentStatusCountData
                        .Where(ticketStatus => ticketStatus.StatusPosition == (int)IncidentStatus.Assigned)
                        .Select(statusCount => statusCount.Count).FirstOrDefault();
                }

                if (incidentStatus.Any(s => s.Position == (int)IncidentStatus.Closed))
                {
                    ticketStatusCountDTO.ClosedStatusCount = incidentStatusCountData
                        .Where(ticketStatus => ticketStatus.StatusPosition == (int)IncidentStatus.Closed)
                        .Select(statusCount => statusCount.Count).FirstOrDefault();
                }

                if (incidentStatus.Any(s => s.Position == (int)IncidentStatus.Validated))
                {
                    ticketStatusCountDTO.ValidatedStatusCount = incidentStatusCountData
                        .Where(ticketStatus => ticketStatus.StatusPosition == (int)IncidentStatus.Validated)
                        .Select(statusCount => statusCount.Count).FirstOrDefault();
                }

                if (incidentStatus.Any(s => s.Position == (int)IncidentStatus.Rejected))
                {
                    ticketStatusCountDTO.RejectedStatusCount = incidentStatusCountData
                        .Where(ticketStatus => ticketStatus.StatusPosition == (int)IncidentStatus.Rejected)
                        .Select(statusCount => statusCount.Count).FirstOrDefault();
                }
            }

            return ticketStatusCountDTO;
        }

        /// <summary>
        /// Update associated task
        /// </summary>
        /// <param name="incident">tickets data</param>
        /// <param name="orgId">organization id</param>
        /// <param name="moduleId">ticket's module id</param>
        /// <param name="transaction">database transaction</param>
        private async Task UpdateAssociatedTaskStatus(IncidentDBO incident, int orgId, int moduleId, MySqlTransaction transaction)
        {
            // A taskId of zero or less means the ticket has no linked task in this module, and
            // nothing is changed.
            var taskId = await _repo.GetAssociatedTaskForTicketAsync((int)incident.Id, moduleId);
            var currentUserId = _currentUserDetails.CurentUserId;
            //Update task and its assignees
            if (taskId > 0)
            {
                // The task status is matched by name: the ticket's status name is looked up, then
                // the organisation's task status with the same name. If no name matches, the task
                // details below are skipped, but the assignees are still replaced.
                var ticketStatus = await _repo.GetIncidentStatusNameAsync(incident.IncidentStatusId, orgId);
                var taskStatus = _repo.GetTaskStatusIdByName(orgId, ticketStatus);
                // The task description is taken from the ticket's checklist answer to the question
                // "Description".
                var description = _repo.GetChecklistAnswersByQuestion("Description", (int)incident.Id);

                if (taskStatus > 0)
                {
                    var task = new TasksDBO()
                    {
                        Id = taskId,
                        OrganisationId = orgId,
                        TaskStatus = taskStatus,
                        PendingWith = incident.PendingWith,
                        TaskDescription = description,
                        DueDate = incident.DueDate,
                        ModifiedBy = currentUserId,
                        ModifiedOn = DateTime.UtcNow
                    };

                    // Unlike the assignee delete and insert below, this update is not passed the
                    // transaction.
                    _taskRepo.UpdateTaskDetailsFromTicket(task);
                }

                // Assignees are replaced wholesale: every existing task assignee is deleted, then
                // one row is built per current ticket assignee. A ticket with no assignees
                // therefore leaves the task with none.
                var assignees = _repo.GetIncidentAssignees(incident.Id).Select(s => s.AssignedTo).ToList();
                _taskRepo.DeleteTaskAssignees(taskId, orgId, transaction);
                List<TaskAssigneeDBO> taskAssigneeDBOs = new List<TaskAssigneeDBO>();
                if (assignees != null && assignees.Any())
                {
                    taskAssigneeDBOs.AddRange(assignees.Select(user => new TaskAssigneeDBO()
                    {
                        TaskId = taskId,
                        OrganisationId = orgId,
                        AssignedTo = user,
                        IsAssigned = true,
                        CreatedBy = currentUserId,
                        CreatedOn = DateTime.UtcNow
                    }));
                }
                // The bulk insert is skipped when there is nothing to insert.
                if (taskAssigneeDBOs.Any())
                {
                    await _taskRepo.BulkInsertTaskAssigneesAsync(taskAssigneeDBOs, transaction);
                }
            }
        }

        /// <summary>
        /// Get Tickets counts for QHS, Incident and Safety Alert modules
        /// </summary>
        /// <param name="orgId">ticket's org id</param>
        /// <param name="siteId">ticket's site id</param>
        /// <returns></returns>
        public async Task<BaseResponse> GetIncidentsCounts(int orgId, int siteId, DashboardTicketCountFilters filter)
        {
            // The response starts as Fail, so the early return below carries Fail status together
            // with its message.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null filter is replaced with a default one, because ApplyDateFilters and the
                // repository read and modify it.
                filter = filter == null ? new DashboardTicketCountFilters() : filter;

                //Get Incident Org Statuses to find Closed/Resolved/Open Incidents/tickets
                var incidentOrgStatus = _repo.GetIncidentStatusesByOrgId(orgId);

                // With no configured statuses there is no way to classify tickets, so no counts
                // are returned.
                if (!incidentOrgStatus.Any())
                {
                    response.Message = "No Incident Statuses found for the requested organisation.";
                    return response;
                }

                var orgRepository = new OrganisationRepo(_conn);
                var orgTimeZone = orgRepository.GetTimeZoneByOrgId(orgId);
                // FindSystemTimeZoneById throws when the stored id is not known on the host. That
                // exception lands in the catch block and produces an Error response.
                TimeZoneInfo orgTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(orgTimeZone);
                // ApplyDateFilters rewrites the filter's dates in place, so it must run before any
                // repository query uses the filter.
                ApplyDateFilters(filter, orgTimeZoneInfo);

                var counts = await _repo.GetDashboardIncidentsCounts(orgId, siteId, filter, incidentOrgStatus);

                var alertbll = new ReportsBLL(_connectionString, _currentUserDetails);
                var enableSafetyAlertV2 = await alertbll.GetEnableSafetyAlertV2FlagAsync(orgId).ConfigureAwait(false);
                // When the V2 flag is on, the incident counts fetched above are discarded and
                // replaced by safety alert counts. Any CategoryId values sent by the caller are
                // overwritten with the ids of the "Safety Alerts" categories.
                if (enableSafetyAlertV2)
                {
                    var repo = new CategoryConfigurationsRepo(_connectionString);
                    var ticketCategories = await repo.GetCategoryConfigurationsByModuleNameAsync(orgId, "Safety Alerts").ConfigureAwait(false);
                    filter.CategoryId = ticketCategories.Select(c => c.Id).ToList();

                    counts = await _repo.GetDashboardSafetyAlertCounts(orgId, siteId, filter);
                }
                response.Status = ResponseStatus.Success;
                response.Data = new GenericResponse<TicketDashboardCountsDTO>(counts);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(GetIncidentsCounts));
            }

            return response;
        }
        /// <summary>
        /// When filter.CurrentUserId is set, Data holds one TicketDashboardCountsDTO for that user.
        /// Otherwise it holds a per-site list with zero rows for sites that have no counts, plus
        /// the total alert count and the closed percentage.
        /// </summary>
        public async Task<BaseResponse> GetMultiSiteIncidentsCounts(int orgId, MultiDashboardCountFilters filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var alertbll = new ReportsBLL(_connectionString, _currentUserDetails);

                var enableSafetyAlertV2 = await alertbll.GetEnableSafetyAlertV2FlagAsync(orgId).ConfigureAwait(false);

                // Get incident status
                var incidentOrgStatus = _repo.GetIncidentStatusesByOrgId(orgId);

                // An empty status list only fails the request when the V2 flag is off; with the
                // flag on, the request continues without statuses.
                if (!enableSafetyAlertV2 && !incidentOrgStatus.Any())
                {
                    response.Message = "No Incident Statuses found for the requested organisation.";
                    return response;
                }

                filter = filter == null ? new MultiDashboardCountFilters() : filter;

                var orgRepository = new OrganisationRepo(_conn);
                var orgTimeZone = orgRepository.GetTimeZoneByOrgId(orgId);
                TimeZoneInfo orgTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(orgTimeZone);

                // An empty site list defaults to the sites open to the logged-in user, not to
                // filter.CurrentUserId.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = _repo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                ApplyDateFilters(filter, orgTimeZoneInfo);

                if (filter.CurrentUserId != null)
                {
                    // The per-user path does not consult the V2 flag and always asks for incident
                    // counts.
                    var counts = await _repo.GetDashboardIncidentsCountsForUser(orgId, filter.CurrentUserId.Value, filter, incidentOrgStatus);
                    response.Data = new GenericResponse<TicketDashboardCountsDTO>(counts);
                }
                else
                {
                    // Get incident sites
                    var allSites = _repo.GetIncidentSitesForOrg(orgId, filter.SiteIds);
                    // allSites sets which sites appear in the output; result only supplies their
                    // counts.
                    List<MultiSiteTicketDashboardCountsDTO> result;
                    if (enableSafetyAlertV2)
                    {
                        var repo = new CategoryConfigurationsRepo(_connectionString);
                        var ticketCategories = await repo.GetCategoryConfigurationsByModuleNameAsync(orgId, "Safety Alerts").ConfigureAwait(false);
                        filter.CategoryId = ticketCategories.Select(c => c.Id).ToList();

                        result = await _repo.GetMultiDashboardSafetyAlertCounts(orgId, filter);
                    }
                    else
                    {
                        result = await _repo.GetMultiDashboardIncidentsCounts(orgId, filter, incidentOrgStatus);
                    }


                    // Convert result to dictionary for quick lookup
                    var siteDict = result.ToDictionary(x => x.SiteId, x => x);

                    // Final list including 0 for missing sites
                    var sites = allSites.Select(site =>
                    {
                        // Building the lookup dictionary throws on duplicate SiteId rows, which
                        // ends in an Error response. A site missing from the counts gets a zero
                        // entry, so every site in allSites is listed. A site with a null Id throws
                        // here.
                        if (!siteDict.ContainsKey(site.Id.Value))
                        {
                            // Only the four alert totals are set explicitly; other count fields
                            // keep their defaults.
                            return new MultiSiteTicketDashboardCountsDTO
                            {
                                SiteId = site.Id.Value,
                                SiteName = site.LocationName,
                                Counts = new TicketDashboardCountsDTO
                                {
                                    TotalAlert = 0,
                                    AssignedAlert = 0,
                                    ClosedAlert = 0,
                                    OpenAlert = 0,
                                }
                            };
                        }
                        // Rows in result whose site is not in allSites are left out of Sites. They
                        // are still included in the aggregates below, which sum over result.
                        return siteDict[site.Id.Value];
                    }).ToList();

                    // Calclate total alert and closed aalert percentage
                    int totalAlertsAggregated = result.Sum(x => x.Counts.TotalAlert);
                    int closedAlertsAggregated = result.Sum(x => x.Counts.ClosedAlert);

                    // Decimal arithmetic avoids integer truncation. For example, 7 closed of 30
                    // total gives 700 / 30 = 23.333…, rounded to 23.33. Math.Round here uses
                    // banker's rounding at midpoints. A total of 0 gives 0 instead of dividing by
                    // zero.
                    decimal closedPercentage = totalAlertsAggregated > 0
                        ? Math.Round((decimal)closedAlertsAggregated * 100 / totalAlertsAggregated, 2)
                        : 0;

                    // For the multi-site path this DTO is stored directly in Data, not wrapped in
                    // GenericResponse as the per-user path is.
                    response.Data = new MultiSiteTicketDashboardCountsResponseDTO
                    {
                        Sites = sites,
                        TotalAlertsAggregated = totalAlertsAggregated,
                        ClosedPercentage = closedPercentage
                    };
                }

                // Success is set only after either branch has filled Data.
                response.Status = ResponseStatus.Success;

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(GetMultiSiteIncidentsCounts));
            }

            return response;

        }

        /// <summary>
        /// Treats FromDate and ToDate as calendar days in the organisation's zone. Their time of
        /// day is dropped, and the range is widened to cover both whole days in UTC. For a UTC+10
        /// zone, a ToDate on day D becomes D 23:59:59.9999999 local, which is D 13:59:59.9999999
        /// UTC.
        /// </summary>
        private void ApplyDateFilters(DashboardTicketCountFilters filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.FromDate.HasValue)
            {
                var localFrom = filter.FromDate.Value.Date;
                // The Kind is set to Unspecified because ConvertTimeToUtc with a source zone
                // throws when the Kind is Local or Utc and does not match that zone. It also
                // throws for a local time that is invalid in the zone, and such an error ends in
                // the callers' catch blocks.
                filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localFrom, DateTimeKind.Unspecified), orgTimeZone);
            }

            if (filter.ToDate.HasValue)
            {
                // Going to the next midnight and stepping back one tick gives the last tick of the
                // day, so the whole ToDate day is included.
                var localTo = filter.ToDate.Value.Date
                                .AddDays(1)
                                .AddTicks(-1); // End of day in org time zone        
                filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localTo, DateTimeKind.Unspecified), orgTimeZone);
            }

        }


        #endregion

        /// <summary>
        /// Returns the name of the user who has the ticket assigned to/pending with.
        ///
        /// Note: Will not return pending with ticket for Closed and Rejected tickets.
        /// </summary>
        /// <param name="incident">ticket</param>
        /// <param name="ticketModuleId">module id</param>
        /// <param name="enablePendingWithForNormalOrg">A flag that is used only for mobile app to show pending with for General tickets</param>
        /// <returns>User name of the user having the tickets assigned to/pending with.</returns>
        private string AddPendingWithUser(IncidentDBO incident, int ticketModuleId, bool enablePendingWithForNormalOrg = false)
        {
            // Closed and Rejected tickets never show a holder, whatever the flag says.
            if (incident.IncidentStatusPosition == (int)IncidentStatus.Closed || incident.IncidentStatusPosition == (int)IncidentStatus.Rejected)
            {
                return string.Empty;    //Return empty for closed and rejected tickets
            }

            // With the flag on, a Resolved ticket shows the name of the user stored in UserId.
            if (enablePendingWithForNormalOrg && incident.IncidentStatusPosition == (int)IncidentStatus.Resolved)
            {
                if (incident.UserId == null)
                {
                    return string.Empty;    //Return empty if Assigned by/from/created by user is null
                }
                return new UsersRepo(_conn).GetUserNameById(incident.UserId);   //Get User name of the user who created the ticket
            }

            var pendingWithUser = new List<PendingWithUsersDTO>();
            // This separate repository instance is used only for the pending-with lookup further
            // down.
            var repo = new IncidentsRepo(_conn);

            // For Open and Assigned tickets, return the username for assigned to user
            if ((enablePendingWithForNormalOrg && incident.IncidentStatusPosition == (int)IncidentStatus.Open) || incident.IncidentStatusPosition == (int)IncidentStatus.Assigned)
            {
                var users = _repo.GetAssignedUsersByIncidentIds(new List<int> { (int)incident.Id });
                if (users != null && users.ContainsKey((int)incident.Id))
                {
                    return string.Join(", ", users[(int)incident.Id]); //Return assigned to user name
                }
            }

            // The empty list created above is replaced here. For any other status, the names come
            // from the pending-with lookup for this ticket and module.
            pendingWithUser = repo.GetPendingWithUserForTicketByTicketStatus(incident, ticketModuleId);

            // If there are no pending-with users, the join gives an empty string.
            return string.Join(", ", pendingWithUser.Select(user => user.UserName).ToList()); //Return pending with users name

        }
    }
}

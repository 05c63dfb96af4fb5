/*
 * Fills in who each change request is waiting on, records answers to clarification questions, and
 * builds dashboard counts for one site or many. The pending-with text comes from one batched
 * approver query covering all listed requests, which is then filtered in memory for each request.
 * Both count methods look up the organisation's time zone and call ApplyDateFilters, which
 * overwrites the caller's filter dates with UTC bounds, before querying. The count methods turn
 * any exception into an error response. The clarification method has no catch, so its exceptions
 * reach the caller.
 */
using AutoMapper;
using IncidentReporter.API.Models;
using IncidentReporter.API.Services;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class MocBLL : BaseBLL
    {
        /// <summary>
        /// Returns the same DTO instances, in input order, with PendingWith set. Level-one
        /// approvers are all listed together, but the one level-two approver with the lowest
        /// sequence is shown only when level one has nothing open. For each approver, a user id
        /// above zero shows the user name. Otherwise the role name is shown if a role is set, and
        /// an entry with neither adds nothing.
        /// </summary>
        public async Task<List<CreateMocResponseDTO>> GetAllMocPendingWithList(List<CreateMocResponseDTO> mocList, int orgId, MocFilterDTO mocFilter)
        {
            // A null or empty list is returned as is, so the approver query never runs with no
            // ids.
            if (mocList == null || !mocList.Any()) { return mocList; }

            if (mocFilter == null) { mocFilter = new MocFilterDTO(); }
            var mocIds = mocList.Select(x => x.Id).ToList();

            var mocApprovers = await _repo.GetApproversByMocIds(mocIds, orgId);

            var finalDtos = new List<CreateMocResponseDTO>();

            foreach (var dto in mocList)
            {
                var currentMocApprovers = mocApprovers.Where(x => x.MocId == dto.Id).ToList();

                var pendingWithList = new List<string>();

                // Example: open level-one entries for user A and for role R with no user give "A,
                // R".
                var serial1 = currentMocApprovers.Where(x => x.ApproverLevel == ApproverLevel.LevelOne && x.Status == RecordStatus.Active && !x.IsApproved).ToList();

                if (serial1.Any())
                {
                    foreach (var x in serial1)
                    {
                        if (x.UserId > 0)
                        {
                            pendingWithList.Add(x.UserName);
                        }
                        else if (x.MimetoRoleId != null)
                            pendingWithList.Add(x.MimetoRoleName);
                    }
                }
                else
                {
                    // If serial 1 doesn't have any pending approvals then only look at serial 2 approvals
                    var currentSerial2Approver = currentMocApprovers
                        .Where(x => x.ApproverLevel == ApproverLevel.LevelTwo && x.Status == RecordStatus.Active)
                        .OrderBy(x => x.Sequence)
                        .FirstOrDefault(x => !x.IsApproved);

                    if (currentSerial2Approver != null)
                    {
                        if (currentSerial2Approver.UserId > 0)
                            pendingWithList.Add(currentSerial2Approver.UserName);
                        else if (currentSerial2Approver.MimetoRoleId != null)
                            pendingWithList.Add(currentSerial2Approver.MimetoRoleName);
                    }
                }

                // Rejected and clarification-requested requests are back with the initiator, so
                // this replaces any approvers found above.
                if (dto.MocStatusPosition == (int)MocStatusPosition.Rejected || dto.MocStatusPosition == (int)MocStatusPosition.ForClarification)
                {
                    pendingWithList = new List<string> { dto.InitiatedByName };
                }
                // When nobody is pending, the result is an empty string rather than null.
                dto.PendingWith = string.Join(", ", pendingWithList);

                finalDtos.Add(dto);
            }

            return finalDtos;
        }

        /// <summary>
        /// Every distinct id is checked before anything is written. If an id is missing or belongs
        /// to another request, the method returns Error and nothing changes.
        /// </summary>
        public async Task<BaseResponse> SubmitClarificationCommentsAsync(int orgId, int mocId, List<ClarificationCommentRequestDTO> commentsList)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            var clarificationIds = commentsList.Select(x => x.ClarificationId).Distinct().ToList();
            var clarificationsFromDb = await _repo.GetClarificationsByIdsAsync(clarificationIds).ConfigureAwait(false);

            // The count comparison relies on the ids being distinct. For example, [3,3,5] becomes
            // [3,5], so two rows found pass the check.
            if (clarificationsFromDb.Count != clarificationIds.Count || clarificationsFromDb.Any(x => x.MocId != mocId))
            {
                response.Message = "One or more clarification IDs are invalid.";
                response.Status = ResponseStatus.Error;
                return response;
            }

            var clarificationsToUpdate = new List<MocClarificationDBO>();

            // Loop through each answered clarification from the client
            foreach (var commentItem in commentsList)
            {
                // Find the corresponding clarification from our pre-fetched list
                var clarification = clarificationsFromDb.FirstOrDefault(x => x.Id == commentItem.ClarificationId);

                // Update the clarification's status and answer
                clarification.Answer = commentItem.Comment;
                // The enum value and its string copy are set together so both stored columns
                // agree.
                clarification.ClarificationStatus = MocClarificationStatusEnum.Clarified;
                clarification.ClarificationStatusString = MocClarificationStatusEnum.Clarified.ToString();
                clarification.ModifiedBy = _currentUserDetails.CurentUserId;
                clarification.ModifiedOn = DateTime.UtcNow;
                clarificationsToUpdate.Add(clarification);

                // Log this individual answer in the change history
                var historyEntry = new MocHistoryDBO
                {
                    EntityId = mocId,
                    EntityType = MocCommentEntityType.Clarification,
                    Comment = commentItem.Comment,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };
                // The history row and the notification happen for each answer before the batched
                // update below. If a later step throws, the ones already done stay done.
                historyEntry.Id = _repo.InsertMocHistory(historyEntry);
                await SendNotificationToMOCApproverForClarificationAnswer(mocId, orgId, clarification.UserId, clarification.Clarification, commentItem.Comment).ConfigureAwait(false);
            }

            // Update all modified clarifications in the database
            var updatedRows = _repo.UpdateMocClarifications(clarificationsToUpdate);

            // The message reports the row count returned by the repository, not the number of
            // answers sent.
            response.Status = ResponseStatus.Success;
            response.Message = $"{updatedRows} clarification(s) updated successfully.";
            return response;
        }

        public async Task<BaseResponse> GetMocCounts(int orgId, int siteId, DashboardCountFilters filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (filter == null) { filter = new DashboardCountFilters(); }
                var orgRepo = new OrganisationRepo(_conn);
                // An unknown time zone id makes FindSystemTimeZoneById throw, which ends in the
                // generic error response.
                var timeZoneId = orgRepo.GetTimeZoneByOrgId(orgId);
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                ApplyDateFilters(filter, orgTimeZone);
                var counts = await _repo.GetDashboardMocCounts(orgId, siteId, filter);
                // Completed PSSR counts come from a separate query and overwrite that field on the
                // counts object.
                counts.CompletedPssr = await _repo.GetCompletedPssrCount(orgId, siteId, filter);
                response.Status = ResponseStatus.Success;
                // Data is wrapped as { counts }, the same shape the multi-site method uses for a
                // single user.
                response.Data = new { counts };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetMocCounts");
            }
            return response;
        }

        public async Task<BaseResponse> GetMultiSiteMocCounts(int orgId, MultiDashboardCountFilters filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (filter == null) { filter = new MultiDashboardCountFilters(); }
                var orgRepo = new OrganisationRepo(_conn);
                var timeZoneId = orgRepo.GetTimeZoneByOrgId(orgId);
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                // With no sites given, the counts cover every site the current user can access.
                if (filter.SiteIds == null || !filter.SiteIds.Any()) { filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId); }

                ApplyDateFilters(filter, orgTimeZone);
                // When a user is given, counts come from a per-user query and no per-site
                // breakdown is built.
                if (filter.CurrentUserId.HasValue)
                {
                    var userData = await _repo.GetDashboardMocCountsForUser(orgId, filter.CurrentUserId.Value, filter);
                    response.Data = new { counts = userData };
                }
                else
                {
                    var allSites = new IncidentsRepo(_conn).GetIncidentSitesForOrg(orgId, filter.SiteIds);
                    var counts = await _repo.GetMultiDashboardMocCounts(orgId, filter);
                    // Every requested site appears in the result, and a site with no counts row
                    // gets zeros. For example, with sites 1 and 2 and only site 1 returning
                    // TotalMoc 4, site 2 shows 0 and TotalMocAggregated is 4.
                    var sites = allSites.Select(site =>
                    {
                        var data = counts.FirstOrDefault(x => x.SiteId == site.Id);
                        if (data == null)
                        {
                            data = new MultiSiteMocDashboardCountsDTO
                            {
                                SiteId = site.Id.Value,
                                SiteName = site.LocationName,
                                Counts = new MocDashboardCountsDTO
                                {
                                    TotalMoc = 0,
                                    CompletedMoc = 0,
                                    InProgressMoc = 0,
                                    CompletedPssr = 0
                                }
                            };
                        }
                        return data;
                    }).ToList();
                    // The aggregates are summed from the padded list, so they match the per-site
                    // figures shown.
                    var result = new MultiSiteMocDashboardCountsResponseDTO
                    {
                        Sites = sites,
                        TotalMocAggregated = sites.Sum(x => x.Counts.TotalMoc),
                        CompletedMocAggregated = sites.Sum(x => x.Counts.CompletedMoc),
                        InProgressMocAggregated = sites.Sum(x => x.Counts.InProgressMoc),
                        CompletedPssrAggregated = sites.Sum(x => x.Counts.CompletedPssr)
                    };
                    response.Data = result;
                }
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetMultiSiteMocCounts");
            }
            return response;
        }

        /// <summary>
        /// Turns calendar dates picked in the organisation's zone into an inclusive UTC range,
        /// ignoring any time part. For example, in a zone at UTC+5:30 a FromDate of 1 March becomes
        /// 28 February 18:30 UTC, and a ToDate of 1 March becomes 1 March 18:29:59.9999999 UTC.
        /// </summary>
        private void ApplyDateFilters(DashboardCountFilters filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.FromDate.HasValue)
            {
                // Unspecified kind makes ConvertTimeToUtc read the value as wall-clock time in the
                // organisation's zone. A Utc or Local kind would make it throw unless the zone
                // matched.
                var startOfDayInOrgTime = DateTime.SpecifyKind(filter.FromDate.Value.Date, DateTimeKind.Unspecified);
                filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(startOfDayInOrgTime, orgTimeZone);
            }
            if (filter.ToDate.HasValue)
            {
                // One tick before the next midnight keeps the whole last day inside the range
                // without reaching into the following day.
                var endOfDayInOrgTime = DateTime.SpecifyKind(filter.ToDate.Value.Date.AddDays(1).AddTicks(-1), DateTimeKind.Unspecified);
                filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(endOfDayInOrgTime, orgTimeZone);
            }
        }
    }
}

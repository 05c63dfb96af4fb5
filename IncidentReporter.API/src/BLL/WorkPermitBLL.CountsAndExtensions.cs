/*
 * Computes permit-to-work dashboard counts and queues work permit notification events. The count
 * methods fill in the user's accessible sites when no site filter is given, query the repository,
 * and wrap the result in a BaseResponse; exceptions become an Error status and are logged. The
 * notification methods load the permit and organisation details, build an Event with a fixed type
 * name and string fields, and push it to the topic named by the NOTIFICATIONS_TOPIC_NAME app
 * setting. Selecting L2 approvers for an extension hands the distinct user ids to the extension
 * invitation sender, which queues a single event for all of them.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Twilio;
using static System.Net.Mime.MediaTypeNames;
using IncidentReporter.API.Helpers;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitBLL : BaseBLL
    {
        /// <summary>
        /// Returns live and pending permit totals for an organisation, each only when the filter
        /// asks for it.
        /// </summary>
        public async Task<BaseResponse> GetPtwStatusCount(int orgId, PermitToWorkStatusCounts filter)
        {
            // The response starts as Fail, so the early return for a missing organisation keeps
            // that status alongside its 404 code.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgData = await new OrganisationRepo(_conn).GetOrgById(orgId);

                if (orgData == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var _PTWRepo = new PtwRepo(_conn);
                // An empty site filter is replaced on the caller's filter object itself, so the
                // caller sees the accessible site ids after the call.
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    filter.SiteId = await _PTWRepo.GetAccessibleSiteIdsForUser(currentUserId, orgId);
                    // A user with no accessible sites gets Success with an empty list as Data
                    // rather than a counts object, and the repository is never queried.
                    if (filter.SiteId == null || !filter.SiteId.Any())
                    {
                        response.Status = ResponseStatus.Success;
                        response.Data = new List<IncidentsComparisonSiteDTO>();
                        return response;
                    }
                }
                var workPermitRepo = new WorkPermitRepo(_conn);
                // Only Approve and Close count as live; the names are turned into ids below.
                var permitToWorkStatusNames = new[] { WorkPermitStatusEnum.Approve.ToString(), WorkPermitStatusEnum.Close.ToString() };
                // Every request, review, clarification and extension stage counts as pending.
                // Adding a new workflow status means deciding which of these two lists it belongs
                // to.
                var pendingStatusNames = new[] { WorkPermitStatusEnum.Submit.ToString(), WorkPermitStatusEnum.ExtensionRequest.ToString(), WorkPermitStatusEnum.PartiallyApprove.ToString(), WorkPermitStatusEnum.Clarify.ToString(), WorkPermitStatusEnum.ExtensionApprove.ToString(), WorkPermitStatusEnum.ExtensionPartiallyApprove.ToString() };

                // Status names are resolved to ids within this organisation, and the two id lists
                // are passed to the repository as its live and pending sets.
                IList<int> liveStatusIds = await workPermitRepo.GetWorkPermitStatusIdsAsync(orgId, permitToWorkStatusNames);
                IList<int> pendingStatusIds = await workPermitRepo.GetWorkPermitStatusIdsAsync(orgId, pendingStatusNames);

                var statusCounts = await _repo.GetPtwStatusCounts(orgId, filter, liveStatusIds: liveStatusIds, pendingStatusIds: pendingStatusIds);

                // Each total is kept only when its flag is exactly true; a null or false flag
                // gives null even though it was computed. For example, IsLive = true with
                // IsPending = null returns the live count and a null pending count.
                var result = new PtwStatusCountsResponseDTO
                {
                    TotalLivePtwsCount = (filter.IsLive == true) ? statusCounts.TotalLivePtwsCount : null,
                    TotalPendingPtwsCount = (filter.IsPending == true) ? statusCounts.TotalPendingPtwsCount : null
                };

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                // The caller gets only a generic message; the exception details go to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetPtwStatusCount));
            }
            return response;
        }

        /// <summary>
        /// Returns per-site permit counts for every site in scope, plus totals across those sites.
        /// </summary>
        public async Task<BaseResponse> GetDashboardPermitToWorkCountsAll(int orgId, MultiDashboardCountFilters filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A missing filter is treated as a default filter, so the date and site defaults
                // below still apply.
                if (filter == null)
                {
                    filter = new MultiDashboardCountFilters();
                }

                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    // Falls back to the sites the current user can access, using a synchronous
                    // lookup.
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                // FindSystemTimeZoneById throws for an unknown zone id, which ends in the Error
                // response below. The resolved zone is passed to ApplyDateFilters before the
                // counts are queried.
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId));
                // Apply date filters
                ApplyDateFilters(filter, orgTimeZone);

                // Get list distinct site data for all responses
                var allSites = new IncidentsRepo(_conn).GetIncidentSitesForOrg(orgId, filter.SiteIds);

                var dashboardCountsResponse = await _repo.GetDashboardPermitToWorkCountsAll(orgId, filter);
                // Rows without a SiteId are dropped when the lookup is built, and two rows with
                // the same SiteId would make ToDictionary throw.
                var permitCounts = dashboardCountsResponse;

                // Build a dictionary for fast lookup by SiteId
                var siteDict = permitCounts.Where(x => x.SiteId.HasValue)
                    .ToDictionary(x => x.SiteId.Value, x => x);

                // Build permit counts for every site, with zero counts where a site has no permits
                var permitsCounts = allSites.Select(site =>
                {
                    // Output follows allSites. A site with no permit row gets an all-zero entry,
                    // and permit rows for sites outside allSites are left out. For example, sites
                    // {1, 2} with rows for 1 and 3 give site 1's row plus a zero row for site 2. A
                    // site with a null Id would throw here.
                    if (!siteDict.ContainsKey(site.Id.Value))
                    {
                        return new PermitToWorkDashboardCountsDTO
                        {
                            SiteId = site.Id.Value,
                            SiteName = site.LocationName,
                            PermitRaised = 0,
                            PermitApproved = 0,
                            PermitIssued = 0,
                            PermitReviewed = 0,
                            PermitClosed = 0
                        };
                    }

                    // The repository's own DTO is returned as is, including its SiteName.
                    return siteDict[site.Id.Value];
                }).ToList();


                // Totals are summed over permitsCounts, so they cover exactly the sites listed per
                // site and agree with them.
                var permitSummaryCounts = new
                {
                    PermitRaised = permitsCounts.Sum(x => x.PermitRaised),
                    PermitApproved = permitsCounts.Sum(x => x.PermitApproved),
                    PermitIssued = permitsCounts.Sum(x => x.PermitIssued),
                    PermitReviewed = permitsCounts.Sum(x => x.PermitReviewed),
                    PermitClosed = permitsCounts.Sum(x => x.PermitClosed)
                };

                //Preparing Data Object
                response.Status = ResponseStatus.Success;
                // Anonymous objects are serialized with these property names, so renaming them
                // changes the response shape.
                response.Data = new
                {
                    SitesCountPermits = permitsCounts,
                    SitesSummaryCountPermits = permitSummaryCounts
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetDashboardPermitToWorkCountsAll));
            }
            return response;
        }

        /// <summary>
        /// Sends extension notification to next L2 approvers
        /// </summary>
        /// <param name="workPermitId"></param>
        /// <param name="orgId"></param>
        /// <param name="sequence"></param>
        /// <returns></returns>
        public async Task SendExtensionNotificationToNextL2Approvers(int workPermitId, int orgId, int sequence)
        {
            // Only L2 approvers whose Sequence equals the given sequence are selected. User ids of
            // zero or below are discarded. If nothing matches, no event is queued.
            var userIds = _repo.GetApproversByWorkPermitId(workPermitId, orgId)
       .Where(a => a.ApproverLevel == ApproverLevel.LevelTwo && a.Sequence == sequence)
       .Where(a => a.UserId > 0)
       .Select(a => a.UserId)
       .ToList();

            // Duplicates are removed only after filtering, so a user with several matching
            // approver rows is notified once.
            if (userIds.Count > 0)
            {
              var distinctUserIds=  userIds.Distinct().ToList();
                // Awaited, so any failure while loading details or queuing propagates to the
                // caller; none of these notification methods catch exceptions.
                await SendExtensionWorkPermitApprovalInvitationNotificationAsync(distinctUserIds,workPermitId ,orgId);
            } 
        }

        /// <summary>
        /// Sends notification to approvers for work permit approval invitation
        /// </summary>
        /// <param name="userIds"></param>
        /// <param name="workPermitId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public async Task SendExtensionWorkPermitApprovalInvitationNotificationAsync(List<int> userIds, int workPermitId, int orgId)
        { 
            // Serialize list userIds to JSON
            var notifiedUserIdsJson = JsonConvert.SerializeObject(userIds);

            // A permit or organisation that is not found would fail on the property reads below
            // rather than skip the event.
            var workPermitDetails = await _repo.GetWorkPermitById(orgId, workPermitId);
            var orgDetails = await new OrganisationRepo(_conn).GetOrgById(orgId);
            //Push a notification to the approvers
            Event notificationData = new Event("WORK_PERMIT_EXTENSION_APPROVAL_INVITATION_NOTIFICATION");
            // UserIds carries all recipients as one JSON array string, for example "[4,9]", in a
            // single event.
            notificationData.Add("UserIds", notifiedUserIdsJson);
            notificationData.Add("WorkPermitId", workPermitDetails.Id.ToString());
            notificationData.Add("WorkPermitUid", workPermitDetails.Uid);
            notificationData.Add("SiteName", workPermitDetails.SiteName);
            notificationData.Add("InitiatorName", workPermitDetails.InitiatedByName);
            notificationData.Add("OrganisationName", orgDetails.OrganisationName);
            // OrgId is added as an int, while the other ids are converted to strings.
            notificationData.Add("OrgId", orgId);

            LogInfo("Pushing WorkPermit Extension Approval Invitation Notification Event to NSQ");
            LogInfo("NotificationObject: {@Object}", notificationData);
            // Every notification in this class is queued to the topic named by the same app
            // setting.
            NsqHelper.AddToNSQ(notificationData, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, null);

        }

        /// <summary>
        /// Sends notification to creator that extension approval is completed by approver
        /// </summary>
        /// <param name="approverId"></param>
        /// <param name="workPermitId"></param>
        /// <param name="orgId"></param>
        /// <param name="approvedOn"></param>
        /// <returns></returns>
        public async Task SendExtensionWorkPermitApprovedInformToCreatorNotificationAsync(int approverId, int workPermitId, int orgId, DateTime approvedOn)
        {
            var workPermitDetails = await _repo.GetWorkPermitById(orgId, workPermitId);
            var orgDetails = await new OrganisationRepo(_conn).GetOrgById(orgId);
            // The approver's display name and the time zone are read synchronously, each through a
            // new repository on the shared connection.
            var approverName = new UsersRepo(_conn).GetUserDisplayName(approverId);
            var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
            //Push a notification the creator
            Event notificationData = new Event("WORK_PERMIT_EXTENSION_APPROVED_INFORM_TO_CREATOR_NOTIFICATION");
            // The recipient is the permit's initiator, sent as a string id.
            notificationData.Add("CreatorId", workPermitDetails.InitiatedBy.ToString());
            notificationData.Add("ApproverName", approverName);
            notificationData.Add("WorkPermitId", workPermitDetails.Id.ToString());
            notificationData.Add("WorkPermitUid", workPermitDetails.Uid.ToString());
            notificationData.Add("SiteName", workPermitDetails.SiteName);
            notificationData.Add("OrganisationName", orgDetails.OrganisationName);
            // approvedOn is formatted as a local time string in the organisation's time zone, so
            // consumers receive display text rather than a raw timestamp.
            notificationData.Add("ApprovedOn", DateConversionHelper.ConvertDateTimeToLocalString(approvedOn, timeZone));
            notificationData.Add("OrgId", orgId);

            LogInfo("Pushing WorkPermit Extension Approved Inform to Creator Notification Event to NSQ");
            LogInfo("NotificationObject: {@Object}", notificationData);
            NsqHelper.AddToNSQ(notificationData, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, null);
        }

        /// <summary>
        /// Sends notification to business user authorizer and contractor safety officer about work permit approval
        /// </summary>
        /// <param name="userIds"></param>
        /// <param name="workPermitId"></param>
        /// <param name="orgId"></param>
        /// <param name="approvedOn"></param>
        /// <returns></returns>
        public async Task SendWorkPermitApprovedInformToRoleBasedUsers(List<int> userIds, int workPermitId, int orgId, DateTime approvedOn)
        {
            var workPermitDetails = await _repo.GetWorkPermitById(orgId, workPermitId);
            // Adding to userIds changes the caller's list; Distinct then builds a new local list.
            // For example, a caller list [5, 7, 5] with incharge 7 becomes [5, 7, 5, 7] for the
            // caller, and events go to 5 and 7 only.
            if (workPermitDetails.DepartmentInchargeId != null)
                userIds.Add((int)workPermitDetails.DepartmentInchargeId);

            userIds = userIds.Distinct().ToList();

            var orgDetails = await new OrganisationRepo(_conn).GetOrgById(orgId);
            var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
            //Push a notification to each user
            foreach (var userId in userIds)
            {
                // One event is queued per user, each with a single UserId, whereas the extension
                // invitation sends one event carrying all ids.
                Event notificationData = new Event("WORK_PERMIT_APPROVED_INFORM_TO_ROLES_NOTIFICATION");
                notificationData.Add("UserId", userId.ToString());
                notificationData.Add("WorkPermitId", workPermitDetails.Id.ToString());
                notificationData.Add("WorkPermitUid", workPermitDetails.Uid.ToString());
                notificationData.Add("SiteName", workPermitDetails.SiteName);
                notificationData.Add("OrganisationName", orgDetails.OrganisationName);
                notificationData.Add("ApprovedOn", DateConversionHelper.ConvertDateTimeToLocalString(approvedOn, timeZone));
                notificationData.Add("OrgId", orgId);

                LogInfo("Pushing WorkPermit Approved Inform to Roles Event to NSQ");
                LogInfo("NotificationObject: {@Object}", notificationData);
                NsqHelper.AddToNSQ(notificationData, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, null);
            }

        }


        /// <summary>
        /// Sends notification to Contractor Supervisor about work permit approval
        /// </summary>
        /// <param name="workPermitId"></param>
        /// <param name="orgId"></param>
        /// <param name="approvedOn"></param>
        /// <returns></returns>
        public async Task SendWorkPermitApprovedToContractorSupervisor(int workPermitId, int orgId, DateTime approvedOn)
        {
            // The event queued here names no recipient user; it carries only permit and
            // organisation details.
            var workPermitDetails = await _repo.GetWorkPermitById(orgId, workPermitId);

            var orgDetails = await new OrganisationRepo(_conn).GetOrgById(orgId);
            var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
            //Push a notification to the contractor supervisor
            Event notificationData = new Event("WORK_PERMIT_APPROVED_CONTRACTOR_SUPERVISOR_NOTIFICATION");
            notificationData.Add("WorkPermitId", workPermitDetails.Id.ToString());
            notificationData.Add("WorkPermitUid", workPermitDetails.Uid.ToString());
            notificationData.Add("SiteName", workPermitDetails.SiteName);
            notificationData.Add("OrganisationName", orgDetails.OrganisationName);
            notificationData.Add("ApprovedOn", DateConversionHelper.ConvertDateTimeToLocalString(approvedOn, timeZone));
            notificationData.Add("OrgId", orgId);

            LogInfo("Pushing WorkPermit Contractor Supervisor Event to NSQ");
            LogInfo("NotificationObject: {@Object}", notificationData);
            NsqHelper.AddToNSQ(notificationData, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, null);

        }
    }
}

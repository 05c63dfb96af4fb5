/*
 * Replaces a work permit's approver rows inside a transaction owned by the caller, publishes three
 * kinds of permit notifications, and answers two read queries. The notification methods share one
 * pattern: load the permit and its organisation through repositories, fill a named Event with
 * string or numeric fields, log it, and hand it to NsqHelper.AddToNSQ on the topic named by the
 * NOTIFICATIONS_TOPIC_NAME app setting. The two public queries start from a Fail response, set
 * Success only after the repository read returns, and turn any exception into an Error response
 * that carries the exception message.
 */
using IncidentReporter.API.Helpers;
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

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// WorkPermitBLL's approver replacement of an update, three notifications, the active permit of
    /// a user and the permits a ticket can be linked to.
    /// </summary>
    public partial class WorkPermitBLL
    {
        /// <summary>
        /// Replaces the permit's approver rows with the request's list inside the update's
        /// transaction. A null list leaves the approvers as they are. Rows keep the permit's
        /// current status; an approver already marked approved in the request stays approved.
        /// </summary>
        private async Task UpdateWorkPermitApprover(int workPermitId, int orgId, List<WorkPermitApproverRequestDTO> approvers,
            CreateWorkPermitCommentRequestDTO commentRequest, MySqlTransaction transaction)
        {
            // A null list returns before anything is touched, but an empty list still reaches the
            // delete below and leaves the permit with no active approvers.
            if (approvers == null)
                return;

            // This read is not given the transaction. Its WorkPermitStatusId stamps every new row,
            // and a permit that is not found gives the rows status 0.
            var permit = await _repo.GetWorkPermitById(orgId, workPermitId);
            int currentUserId = _currentUserDetails.CurentUserId;

            // The old rows go first, so the request list is the complete new set. Because the
            // delete and the insert share the caller's transaction, the caller can roll back both
            // if the insert fails.
            await _repo.SoftDeleteWorkPermitApprovers(workPermitId, transaction);

            // Entries with UserId 0 are dropped, so a request of three entries with one UserId of
            // 0 gives two rows. An approved entry keeps its ApprovedOn, or gets the current UTC
            // time if it has none. An unapproved entry gets a null ActionDate.
            var rows = approvers
                .Where(a => a.UserId != 0)
                .Select(a => new WorkPermitApproverDBO
                {
                    WorkPermitId = workPermitId,
                    WorkPermitStatusId = permit?.WorkPermitStatusId ?? 0,
                    MimetoRoleId = a.MimetoRoleId,
                    UserId = a.UserId,
                    IsApproved = a.IsApproved,
                    ActionDate = a.IsApproved ? (a.ApprovedOn ?? DateTime.UtcNow) : (DateTime?)null,
                    ApproverLevel = a.ApproverLevel,
                    ApproverLevelString = a.ApproverLevel.ToString(),
                    Sequence = a.Sequence,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                }).ToList();

            // When every entry was filtered out, the bulk insert is skipped and only the delete
            // takes effect.
            if (rows.Any())
                await _repo.BulkInsertWorkPermitApprovers(rows, transaction);
        }

        /// <summary>
        /// Tells the permit's department in-charge that a permit was submitted. Nothing is sent
        /// when the permit has no in-charge.
        /// </summary>
        private async Task SendWorkPermitSubmitNotificationDepartmentIncharge(int workPermitId, int statusId, int orgId)
        {
            var workPermit = await _repo.GetWorkPermitById(orgId, workPermitId);
            // A missing permit, a null in-charge id, or an id of 0 or below only logs and returns,
            // so no event is queued.
            if (workPermit?.DepartmentInchargeId == null || workPermit.DepartmentInchargeId <= 0)
            {
                LogInfo($"No department in-charge for WorkPermitId: {workPermitId}, OrgId: {orgId}");
                return;
            }

            var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
            // The status name comes from the statusId argument, not from the permit's stored
            // status. It is null when that status is not found in the organisation.
            string statusName = _repo.GetWorkPermitStatusById(statusId, orgId)?.PastTenseName;

            var notificationObject = new Event("DEPARTMENT_INCHARGE_NOTIFICATION_FOR_WORK_PERMIT_CREATION");
            notificationObject.Add("WorkPermitId", workPermitId.ToString());
            // UserIds is sent as a JSON array string, for example "[42]", the same shape the
            // extension notice uses for several users.
            notificationObject.Add("UserIds", JsonConvert.SerializeObject(new List<int> { workPermit.DepartmentInchargeId.Value }));
            notificationObject.Add("NewStatus", statusName);
            notificationObject.Add("SiteName", workPermit.SiteName);
            notificationObject.Add("DepartmentName", workPermit.DepartmentName);
            notificationObject.Add("CreatedBy", workPermit.InitiatedByName);
            notificationObject.Add("WorkPermitUid", workPermit.Uid);
            notificationObject.Add("OrgId", orgId);
            notificationObject.Add("OrganisationName", organisation?.OrganisationName);

            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>
        /// Tells every active approver of the permit that an extension of the given hours was
        /// taken without further approval.
        /// </summary>
        private async Task SendExtensionInformationNotificationToAllApprovers(int workPermitId, int orgId, int extensionHours)
        {
            // Only active approver rows with a positive UserId count, and Distinct removes
            // duplicates. For example, rows for users 5, 5 and 9, with one inactive row for user
            // 7, give [5, 9], so a user listed twice gets one notice.
            var userIds = _repo.GetApproversByWorkPermitId(workPermitId, orgId)
                .Where(a => a.Status == RecordStatus.Active && a.UserId > 0)
                .Select(a => a.UserId)
                .Distinct()
                .ToList();
            // With no recipients, the method returns before any permit or organisation lookup.
            if (!userIds.Any())
                return;

            var workPermit = await _repo.GetWorkPermitById(orgId, workPermitId);
            var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
            // The organisation's time zone turns the current UTC time into the local string sent
            // as ExtensionTakenOn. That is the time of sending, not a time stored on the
            // extension.
            string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

            var notificationObject = new Event("WORK_PERMIT_EXTENSION_INFORMATION_NOTIFICATION");
            notificationObject.Add("UserIds", JsonConvert.SerializeObject(userIds));
            // CreatorName is the name of the current user, meaning whoever made the request that
            // triggered this notice.
            notificationObject.Add("CreatorName", new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId));
            notificationObject.Add("WorkPermitId", workPermitId.ToString());
            notificationObject.Add("WorkPermitUid", workPermit?.Uid);
            notificationObject.Add("SiteName", workPermit?.SiteName);
            notificationObject.Add("OrganisationName", organisation?.OrganisationName);
            notificationObject.Add("OrgId", orgId);
            notificationObject.Add("ExtensionTakenOn", DateConversionHelper.ConvertDateTimeToLocalString(DateTime.UtcNow, timeZone));
            notificationObject.Add("ExtensionHours", extensionHours);

            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>Tells the user the permit was handed over to that an extension was taken.</summary>
        private async Task SendExtensionHandoverWorkPermitNotificationAsync(int workPermitId, int handoverUserId, int orgId)
        {
            var workPermit = await _repo.GetWorkPermitById(orgId, workPermitId);
            var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
            string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

            var notificationObject = new Event("WORK_PERMIT_EXTENSION_HANDOVER_NOTIFICATION");
            // This event carries a single numeric UserId, where the other notices carry a UserIds
            // JSON list.
            notificationObject.Add("UserId", handoverUserId);
            notificationObject.Add("WorkPermitId", workPermitId.ToString());
            notificationObject.Add("WorkPermitUid", workPermit?.Uid);
            notificationObject.Add("SiteName", workPermit?.SiteName);
            notificationObject.Add("OrganisationName", organisation?.OrganisationName);
            notificationObject.Add("ExtensionTakenOn", DateConversionHelper.ConvertDateTimeToLocalString(DateTime.UtcNow, timeZone));
            notificationObject.Add("OrgId", orgId);

            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>The permit the user currently works under in the organisation, if any.</summary>
        public async Task<BaseResponse> GetActiveWorkPermitByUserAsync(int orgId, int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                // An unknown organisation gives a 404 with a message, and the response keeps its
                // Fail status.
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The repository read is synchronous. Data is whatever it returns, which can be
                // null when the user has no active permit.
                response.Data = _repo.GetActiveWorkPermitByUser(orgId, userId);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetActiveWorkPermitByUserAsync));
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Today's permits that a ticket can be linked to, limited to the filter's sites (else the
        /// user's accessible sites) and statuses (else all the organisation's statuses).
        /// </summary>
        public async Task<BaseResponse> GetTicketLinkedWorkPermitsAsync(int orgId, WorkPermitFilterDTO filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter is treated as an empty filter, so both fallbacks below apply.
                filters = filters ?? new WorkPermitFilterDTO();
                // An empty SiteIds list counts as no filter. The fallback is the sites the current
                // user can access, not those of any user in the filter.
                var siteIds = filters.SiteIds != null && filters.SiteIds.Any()
                    ? filters.SiteIds
                    : new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                // With no status filter, every status id of the organisation is passed, so status
                // does not narrow the result.
                var statusIds = filters.WorkPermitStatusId != null && filters.WorkPermitStatusId.Any()
                    ? filters.WorkPermitStatusId
                    : (await _repo.GetWorkPermitStatusesByOrgId(orgId)).Select(s => s.Id).ToList();

                response.Data = await _repo.GetTicketLinkedWorkPermitsAsync(orgId, siteIds, statusIds);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetTicketLinkedWorkPermitsAsync));
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }
            return response;
        }
    }
}

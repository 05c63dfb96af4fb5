/*
 * Handles ticket status counts and ticket due-date extension requests for the incidents business
 * layer. GetAllTicketStatusCountAsync widens the filter's dates to whole days in the first
 * organisation's time zone, converts them to UTC and passes the filter to the repository.
 * RequestTicketsExtension checks the request against the organisation's page-flag limit. In one
 * transaction it then increments the ticket's extension count, writes history and request records,
 * and moves the ticket to the status at position 7. Only after the commit does it publish a
 * notification event to NSQ, and page flags are read as a JSON list of dictionaries both there and
 * in IsContractorSafetyAlertCheckDisabledAsync.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// Returns ticket counts per status for the organisations in the filter. The query uses the
        /// filter's organisation list, while orgId goes only to the helper that shapes the counts.
        /// </summary>
        public async Task<BaseResponse> GetAllTicketStatusCountAsync(int orgId, IncidentsFilter objIncidentFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (objIncidentFilter == null)
                {
                    objIncidentFilter = new IncidentsFilter();
                }

                TicketStatusCountDTO ticketStatusCount = new TicketStatusCountDTO();
                // With no organisations in the filter, the zeroed DTO is returned without a query,
                // and Status stays at its initial Fail.
                if (!objIncidentFilter.OrgId.Any())
                {
                    response.Data = new BaseResponseData
                    {
                        TicketStatusCount = ticketStatusCount
                    };

                    return response;
                }

                // Replaces the filter with the one ApplyFiltersAsync returns, so the date handling
                // below works on that result.
                var incidentFilter = await ApplyFiltersAsync(objIncidentFilter);
                objIncidentFilter = incidentFilter;
                var organisationRepo = new OrganisationRepo(_conn);
                // Only the first organisation's time zone is used, even when the filter lists
                // several. FindSystemTimeZoneById throws for an unknown id, and the catch turns
                // that into an Error response.
                var timeZoneId = organisationRepo.GetTimeZoneByOrgId(objIncidentFilter.OrgId.FirstOrDefault());
                var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

                // Ensure the local date is treated as the start of the day in local time
                if (objIncidentFilter.StartDate.HasValue)
                {
                    DateTime localStartDate = objIncidentFilter.StartDate.Value.Date; // Start of the day in local time
                    // Example: in a zone at UTC+05:30, a start date of day D becomes 18:30 UTC on
                    // the day before D. Marking the value Unspecified lets ConvertTimeToUtc treat
                    // it as a time in that zone.
                    objIncidentFilter.StartDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localStartDate, DateTimeKind.Unspecified), timeZoneInfo);
                }

                if (objIncidentFilter.EndDate.HasValue)
                {
                    // Move EndDate to the last tick of the day to cover the full day up to 23:59:59.999
                    DateTime localEndDate = objIncidentFilter.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    objIncidentFilter.EndDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localEndDate, DateTimeKind.Unspecified), timeZoneInfo);
                }

                var ticketStatusCounts = _repo.GetTicketStatusCount(objIncidentFilter);
                ticketStatusCount = GetTicketStatusCount(ticketStatusCounts, orgId);
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    TicketStatusCount = ticketStatusCount
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAllTicketStatusCountAsync");
            }

            return response;
        }

        /// <summary>
        /// Validates a ticket extension request and records it. The checks run in a fixed order,
        /// and each failure returns a message with Fail, plus a 404 or 400 code for some, before
        /// anything is written.
        /// </summary>
        public async Task<BaseResponse> RequestTicketsExtension(int organisationId, int ticketId, TicketsExtensionRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {

                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(organisationId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var incidentOrgStatus = _repo.GetIncidentStatusesByOrgId(organisationId);
                if (!incidentOrgStatus.Any())
                {
                    response.Message = "No Incident Statuses found for the requested organisation.";
                    return response;
                }

                // Compares against the current UTC time, so the requested date must be later than
                // that instant.
                if (!request.NewDueDate.HasValue || request.NewDueDate.Value <= DateTime.UtcNow)
                {
                    response.Message = "New due date must be a future date.";
                    return response;
                }

                if (string.IsNullOrWhiteSpace(request.Comment))
                {
                    response.Message = "Comment is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                var existingTicket = _repo.GetIncidentById(ticketId);
                if (existingTicket == null)
                {
                    response.Message = "No Incident found for the given ID.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var organisationPreferences = await organisationRepo.GetOrganisationPreferences(organisationId);
                // PageFlags is parsed as a JSON list of objects. The entry whose mimetoModuleId
                // equals the Tickets module id supplies NumExtensionsAllowed, and a missing entry
                // gives 0, which rejects every request.
                var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(organisationPreferences.PageFlags);
                var taltetorRepo = new TaltetorRepo(_conn);
                var ticketModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");
                var maxExtensionsAllowed = Convert.ToInt32(
                    settings.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == ticketModuleId)?["NumExtensionsAllowed"] ?? 0
                );

                // Example: with 2 allowed, a ticket that already has 2 requests is refused, while
                // one with 1 may proceed.
                if (existingTicket.ExtensionsRequested >= maxExtensionsAllowed)
                {
                    response.Message = "Extension request limit reached.";
                    return response;
                }

                // The connection is opened only after every check passes, so a rejected request
                // never starts a transaction.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                _repo.IncrementTicketExtensionRequested(ticketId, organisationId, transaction);

                // The new status is the organisation's status whose Position is 7; the same status
                // is written to the history record and to the ticket.
                var status = incidentOrgStatus.FirstOrDefault(orgStatus => orgStatus.Position == 7);

                // The history comment embeds the requested date as dd-MMM-yyyy, followed by the
                // user's comment.
                var historyRecord = new IncidentHistoryDBO
                {
                    IncidentId = ticketId,
                    Comments = $"Extension requested until {request.NewDueDate:dd-MMM-yyyy}: {request.Comment}",
                    Created = DateTime.UtcNow,
                    Modified = DateTime.UtcNow,
                    IncidentStatusId = status.Id,
                    CreatedBy = Convert.ToString(_currentUserDetails.CurentUserId),
                    ModifiedBy = Convert.ToString(_currentUserDetails.CurentUserId),
                };
                historyRecord.Id = _repo.CreateIncidentHistory(historyRecord);

                var requestEntry = new EntityTicketExtensionRequestDBO
                {
                    EntityId = ticketId,
                    EntityType = "Incident",
                    OrgId = organisationId,
                    CurrentDueDate = existingTicket.DueDate,
                    RequestedExtDate = request.NewDueDate.Value,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active,
                };
                _repo.InsertTicketEntityExtensionRequest(requestEntry);


                // Status id and position are set on the loaded ticket before AddPendingWithUser,
                // so that call sees the new status.
                existingTicket.IncidentStatusId = status.Id;
                existingTicket.IncidentStatusPosition = status.Position;
                var pendingWith = AddPendingWithUser(existingTicket, ticketModuleId, false);

                _repo.UpdateTicketPendingWithAndStatus(ticketId, organisationId, pendingWith, status.Id, transaction);

                // The commit comes before the notification, so a notification failure cannot undo
                // the recorded extension.
                transaction.Commit();

                // Send notification after successful transaction commit
                SendTicketExtensionRequestNotification(existingTicket, request, organisationId);

                response.Status = ResponseStatus.Success;
                response.Message = "Extension request submitted successfully.";
            }
            catch (Exception ex)
            {
                // Rollback happens only when the transaction was started; failures before that
                // point have written nothing.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "RequestTicketsExtension");
            }
            return response;
        }

        /// <summary>
        /// Notifies the Site EHS users for the ticket's location. Every failure, including a null
        /// LocationId, is logged and swallowed, so the already committed extension is not affected.
        /// </summary>
        private void SendTicketExtensionRequestNotification(IncidentDBO incident, TicketsExtensionRequestDTO request, int organisationId)
        {
            try
            {
                var taltetorRepo = new TaltetorRepo(_conn);
                var ticketModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");

                // Get Site EHS users using existing repository method
                var siteEHSUsers = _repo.GetSiteEHSForIncidentUserIdFromPreferences(organisationId, incident.LocationId.Value, ticketModuleId);

                if (siteEHSUsers == null || siteEHSUsers.Count == 0)
                {
                    _logger.Warn($"No Site EHS users found for siteId: {incident.LocationId}, orgId: {organisationId}, incidentId: {incident.Id}");
                    return;
                }

                // The user ids travel in the event as a single JSON string.
                var selectedUserIds = Newtonsoft.Json.JsonConvert.SerializeObject(siteEHSUsers);

                // Format requested extension date
                string requestedExtensionDate = request.NewDueDate.HasValue
                    ? request.NewDueDate.Value.ToString("dd-MMM-yyyy")
                    : string.Empty;

                // Get requested by user name
                string requestedByUserName = !string.IsNullOrWhiteSpace(incident.AssignedToName)
                    ? incident.AssignedToName
                    : "N/A";

                // The topic name comes from configuration; the event names the ticket's assignee
                // as the requester, or N/A when the assignee name is blank.
                var topicName = ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"];

                var EventObject = new DAL.Models.Event(Events.TICKET_EXTENSION_REQUEST_NOTIFICATION.ToString());
                EventObject.Add("UserIds", selectedUserIds);
                EventObject.Add("OrganisationId", organisationId);
                EventObject.Add("IncidentId", incident.Id);
                EventObject.Add("IncidentUid", incident.IncidentUid);
                EventObject.Add("Comment", request.Comment);
                EventObject.Add("RequestedExtensionDate", requestedExtensionDate);
                EventObject.Add("RequestedByUserName", requestedByUserName);

                _logger.Info($"Pushing Task Extension Request Notification Event to NSQ");
                _logger.Info("NotificationObject: {@Object}", EventObject);

                NsqHelper.AddToNSQ(EventObject, topicName, true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while sending task extension request notification");
            }
        }

        /// <summary>
        /// Returns true only when the first page-flag entry containing
        /// SkipContractorSafetyAlertAccessCheck holds a value that Convert.ToBoolean reads as true.
        /// Missing preferences, empty flags, an empty list or no such entry all give false.
        /// </summary>
        private async Task<bool> IsContractorSafetyAlertCheckDisabledAsync(int organisationId)
        {
            var orgRepo = new OrganisationRepo(_conn);
            var prefs = await orgRepo.GetOrganisationPreferences(organisationId);

            if (prefs == null || string.IsNullOrWhiteSpace(prefs.PageFlags)) return false;

            var settings = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(prefs.PageFlags);

            if (settings == null || !settings.Any()) return false;

            var taltetorSetting = settings.FirstOrDefault(p => p.ContainsKey("SkipContractorSafetyAlertAccessCheck"));
            if (taltetorSetting == null) return false;

            return Convert.ToBoolean(taltetorSetting["SkipContractorSafetyAlertAccessCheck"]);
        }
    }
}

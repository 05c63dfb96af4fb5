/*
 * Loads one incident with its related data for an organisation, after checking whether a
 * contractor viewer may see it. It also holds the helpers an incident create or update path uses:
 * checks that return a related record and set status and message on a shared BaseResponse, a
 * severity lookup that sets the incident's target date, and a builder that appends change lines to
 * an IncidentHistoryDBO. The remaining methods push notification events to the queue topic named
 * by the NOTIFICATIONS_TOPIC_NAME app setting. The validation helpers write errors into the
 * response they are given, so the caller must inspect that response after each call.
 */
using System.Collections.Generic;
using System.Configuration;
using System;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// Builds the response in stages: fetch the incident, apply contractor access rules, then
        /// attach assets, checklists, involved users and the extension request. Appointments,
        /// attachments, field staff, similar incidents and the work permit are added, and Success
        /// is set, only when the incident belongs to orgId.
        /// </summary>
        public async Task<BaseResponse> GetIncidentById(int orgId, int incidentId)
        {
            // The response starts as Fail, so every path that never reaches Success (missing
            // incident, organisation mismatch) returns Fail with no data.
            var response = new BaseResponse(ResponseStatus.Fail);
            List<int> similarIncidentIds = new List<int>();
            List<IncidentAttachmentDBO> similarIncidentAttachments = new List<IncidentAttachmentDBO>();
            try
            {
                List<CheckListDetails> checkListData = new List<CheckListDetails>();
                IncidentDBO data = _repo.GetIncidentById(incidentId);
                // The repository gives no row (or Id 0) for a missing incident. The response is returned
                // still marked Fail with no data, before any access check or related lookups run.
                if (data == null || data.Id == 0)
                    return response;
                // Status is derived from the stored position only when no status is set and the
                // position is a defined IncidentStatus member; otherwise it is left null.
                if(!data.IncidentStatus.HasValue && Enum.IsDefined(typeof(IncidentStatus), data.IncidentStatusPosition))
                {
                    data.IncidentStatus = (IncidentStatus)data.IncidentStatusPosition;
                }
                List<IncidentDBO> similarIncidents = new List<IncidentDBO>();
                var incidentAssignees = _repo.GetIncidentAssignees(incidentId);
                // Distinct keeps a user listed once even when the repository returns several
                // assignee rows for them.
                data.AssignedToUsers = incidentAssignees.Select(user => user.AssignedTo).Distinct().ToList();

                var userRepo = new DAL.Repositories.UsersRepo(_conn);
                // The viewer is looked up within orgId; if no row is found, the contractor checks
                // below are skipped.
                var currentUser = await userRepo.GetUserDetailsByUserIdAndOrgId(_currentUserDetails.CurentUserId, orgId);

                var reportedByUser = data.UserId != null
                    ? await userRepo.GetUserDetailsByUserIdAndOrgId((int)data.UserId, orgId)
                    : null;

                List<int> assignedUsers = _repo.GetIncidentAssignees(incidentId).Select(i => i.AssignedTo).ToList();
                // Non-contractor viewers pass the access check unconditionally; the rules below
                // apply only to contractors.
                bool isUserContractor = _repo.CheckUserIsContractor(orgId, _currentUserDetails.CurentUserId);
                bool isContractorSafetyAlertDisabled = await IsContractorSafetyAlertCheckDisabledAsync(orgId);

                // Contractor restrictions apply only when the org has not disabled the check and
                // the viewer resolves to a user. A reporter that has no UserId or is not found is
                // treated as outside the contractor's company.
                if (!isContractorSafetyAlertDisabled && currentUser != null)
                {
                    if (isUserContractor)
                    {

                        // A contractor with ShowAllIncidents sees incidents reported by anyone in
                        // their own company, or incidents assigned to them. For example, a viewer
                        // in company 3 is denied a ticket reported by a company 5 user unless the
                        // viewer is among the assignees.
                        if (currentUser.ShowAllIncidents)
                        {
                            if ((reportedByUser == null || currentUser.UserCompanyId != reportedByUser.UserCompanyId) &&
                            (assignedUsers == null || !assignedUsers.Contains(_currentUserDetails.CurentUserId)))
                            {
                                LogInfo($"The User CurrentUserId: {_currentUserDetails.CurentUserId} does not have permission " +
                                    $"to view the ticket ID : {data.Id}");
                                response.Status = ResponseStatus.Error;
                                response.Message = "Access denied: You do not have permission to view this ticket.";
                                return response;
                            }
                        }
                        else
                        {
                            // A contractor without ShowAllIncidents sees only incidents they
                            // reported themselves or are assigned to.
                            if (currentUser.UserId != data.UserId)
                            {
                                if (assignedUsers == null || !assignedUsers.Contains(_currentUserDetails.CurentUserId))
                                {
                                    LogInfo($"The User CurrentUserId: {_currentUserDetails.CurentUserId} does not have permission " +
                                    $"to view the ticket ID : {data.Id}");
                                    response.Status = ResponseStatus.Error;
                                    response.Message = "Access denied: You do not have permission to view this ticket.";
                                    return response;
                                }
                            }

                        }

                    }
                }

                List<CheckListDetails> checkLists = _repo.GetCheckListsByIncidentId(incidentId);
                data.Assets = _repo.GetAssetIdsByIncidentId(incidentId);
                List<AssetsInvolvedDetails> assetDetails = new List<AssetsInvolvedDetails>();
                // Each asset id triggers its own lookup to fill Name and UniqueAssetId, so the
                // response carries one details entry per stored asset id, in the same order.
                for (var a = 0; a < data.Assets.Count; a++)
                {
                    var asset = new AssetsInvolvedDetails { Id = data.Assets[a] };
                    var getAssetDetails = new DAL.Repositories.AssetsRepo(_conn).GetAssetById(data.Assets[a]);
                    asset.Name = getAssetDetails.Name;
                    asset.UniqueAssetId = getAssetDetails.UniqueAssetId;
                    assetDetails.Add(asset);
                }
                data.AssetsInvolvedDetails = assetDetails;

                // IncidentId is cleared on each checklist, so the checklists reach the caller
                // without their parent id; CheckListData is left unset when there are none.
                if (checkLists.Count > 0)
                {
                    data.CheckListData = checkLists;
                    for (int c = 0; c < data.CheckListData.Count; c++)
                        data.CheckListData[c].IncidentId = null;
                }
                var userData = new List<UsersInvolvedDetails>();
                // UsersInvolved is stored as comma-separated ids, for example "4,9". A non-numeric
                // piece makes int.Parse throw, which is caught below and turns the whole response
                // into Error.
                if (!string.IsNullOrEmpty(data.UsersInvolved)) {
                    data.Users = data.UsersInvolved.Split(',').Select(int.Parse).ToList();
                    data.UsersInvolved = null;
                    for (int u = 0; u < data.Users.Count; u++)
                    {
                        var user = new UsersInvolvedDetails { Id = data.Users[u] };
                        var getUserDetails = new DAL.Repositories.UsersRepo(_conn).GetUserById(data.Users[u]);
                        // A user is listed only when found and when display, first and last names
                        // are all present; other ids are dropped from UsersInvolvedDetails.
                        if (getUserDetails != null && getUserDetails.DisplayName != null && getUserDetails.FirstName != null && getUserDetails.LastName != null)
                        {
                            user.FirstName = getUserDetails.FirstName;
                            user.LastName = getUserDetails.LastName;
                            user.DisplayName = getUserDetails.DisplayName;
                            userData.Add(user);
                        }
                    }
                    // The raw string and the parsed id list are both cleared, so only
                    // UsersInvolvedDetails describes the involved users in the response.
                    data.UsersInvolvedDetails = userData;
                    data.Users = null;
                }

                // Only the latest extension request recorded for this incident under the
                // "Incident" entity type is attached.
                var extensionRequest = _repo.GetLatestExtensionRequestByEntityId(incidentId, "Incident");
                if (extensionRequest != null)
                {
                    data.ExtensionRequest = extensionRequest;
                }
                
                // The organisation check comes after the access check and the earlier lookups. On
                // a mismatch, nothing more is loaded and the response stays Fail with Data unset.
                if (data != null && data.OrganisationId.Value == orgId)
                {
                    data.FieldStaff = _repo.GetFieldStaffData(incidentId);
                    data.IncidentAttachments = _repo.GetIncidentAttachments(incidentId);
                    data.Appointments = new DAL.Repositories.AppointmentsRepo(_conn).GetAppointmentsByIncident(incidentId);
                    similarIncidentIds = _repo.GetSimilarIncidentIdDetails(incidentId);
                    if (similarIncidentIds != null && similarIncidentIds.Count > 0)
                    {
                        data.SimilarIncidents = _repo.GetSimilarIncidents(similarIncidentIds);
                    }
                    if (data.SimilarIncidents != null && data.SimilarIncidents.Count > 0)
                    {
                        // Attachments for all similar incidents come back in one call and are then
                        // split per incident. For example, ids [10, 12] yield one list, filtered
                        // by IncidentId into each incident's IncidentAttachments.
                        similarIncidentAttachments = _repo.GetIncidentAttachments(similarIncidentIds);
                        for (var sim = 0; sim < data.SimilarIncidents.Count; sim++)
                        {
                            data.SimilarIncidents[sim].IncidentAttachments = similarIncidentAttachments.Where(x => x.IncidentId == data.SimilarIncidents[sim].Id).ToList();
                        }
                    }

                    // The work permit summary is fetched only when the incident links to a permit.
                    if (data.WorkPermitId != null)
                        data.WorkPermit = new DAL.Repositories.WorkPermitRepo(_conn).GetWorkPermitBasicDetails((int)data.WorkPermitId);

                    response.Data = new BaseResponseData
                    {
                        Incident = data
                    };
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookups above is logged and reported as Error with a
                // generic message, replacing whatever partial state the response had.
                LogError(ex);
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Returns false, with a message in response.Data, when the mobile number already belongs
        /// to a user. An empty or whitespace number passes without a lookup.
        /// </summary>
        bool ValidateRequest(IncidentDBO incident, BaseResponse response, out int countryId)
        {
            var repo = new IncidentReporter.DAL.Repositories.UsersRepo(_conn);
            countryId = 0;
            if (!string.IsNullOrWhiteSpace(incident.MobileNumber))
            {
                // Leading zeros are removed before the lookup and stay removed on the incident, so
                // "0412..." is checked and kept as "412...".
                incident.MobileNumber = incident.MobileNumber.TrimStart('0');
                var getUserId = repo.GetUserIDByMobileNumber(incident.MobileNumber, incident.CountryCode);
                if (getUserId != null)
                {
                    response.Data = new { Message = "Mobile Number Already Exist." };
                    return false;
                }
                    
            }

            return true;
        }

        /// <summary>
        /// Returns the division used for the incident, taken from the new DivisionId or else from
        /// the existing incident's division. When the new division is missing or belongs to another
        /// organisation, it sets Error with "Invalid division." and returns the division as looked
        /// up, which may be null. The caller must check the response status.
        /// </summary>
        DivisionDBO ValidateAndUpdateDivision(IncidentDBO incident, IncidentDBO existingIncident, int orgId, BaseResponse response, DAL.Repositories.DivisionsRepo _divisionsRepo)
        {
            var division = new DivisionDBO();
            if (incident.DivisionId != null)
            {
                division = _divisionsRepo.GetDivisionById((int)incident.DivisionId);
                if (division == null || division.OrganisationId != orgId)
                {
                    response.Status = ResponseStatus.Error;
                    response.Data = new { Message = "Invalid division." };
                    return division;
                }
                // Escalation is turned on only for a positive EscalateAfter; a null or zero value
                // leaves CanEscalated as the caller set it.
                if (division.EscalateAfter != null && division.EscalateAfter > 0)
                    incident.CanEscalated = true;
                // When the division forbids anonymous reporting, the anonymous flag is forced off
                // whatever the request sent. When it allows it, the request value is kept.
                if(division.AnonymousReporting == false)
                {
                    incident.AnonymouslyReported = false;
                }
            }
            else
            {
                // With no DivisionId in the request, the existing incident's division still
                // decides the anonymous-reporting rule.
                division = _divisionsRepo.GetDivisionById((int)existingIncident.DivisionId);
                if(division.AnonymousReporting == false)
                {
                    incident.AnonymouslyReported = false;
                }
            }
            return division;
        }

        /// <summary>
        /// Resolves the site by id or by name within orgId. Errors go into the response; processing
        /// is not stopped. When the id is given, the returned location is the looked-up one, or
        /// null when the lookup finds nothing.
        /// </summary>
        LocationDBO ValidateAndUpdateLocation(IncidentDBO incident, int orgId, BaseResponse response)
        {
            var location = new LocationDBO();
            if (incident.LocationId != null)
            {
                location = _repo.GetLocationById((int)incident.LocationId);
                if (location == null || location.OrganisationId != orgId)
                {
                    response.Status = ResponseStatus.Error;
                    response.Data = new { Message = "Invalid Location Id." };
                    return location;
                }
                // An id with a name that differs from the stored name is an error. The location is
                // still returned, so the caller must rely on the response status.
                if (incident.Location != null && incident.Location != location.LocationName)
                {
                    response.Status = ResponseStatus.Error;
                    response.Data = new { Message = "Invalid Location Name." };
                }

            }
            else if (incident.Location != null)
            {
                // With only a name, the id is resolved by name. A lookup result of 0 sets the
                // error, and LocationId is still set to that 0. The returned location stays the
                // empty new LocationDBO in this branch.
                var locationId = _repo.GetLocationIdByLocationName(incident.Location, orgId);
                if (locationId == 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Data = new { Message = "Invalid Location Name." };
                }
                incident.LocationId = locationId;

            }

            return location;
        }

        /// <summary>
        /// Finds the organisation severity entry whose SeverityName equals the incident severity's
        /// string form. It then sets TargetDate to the current UTC time plus that entry's days,
        /// hours and minutes. When the organisation has no configuration, TargetDate and
        /// SeverityConfig are left untouched and an empty config is returned.
        /// </summary>
        SeverityConfig ValidateAndUpdateSeverityConfig(IncidentDBO incident)
        {
            SeverityConfig severityConfig = new SeverityConfig();
            var getSeverity = new DAL.Repositories.OrganisationRepo(_conn).GetOrganisationSeverityConfig(_currentUserDetails.OrgId);
            if (getSeverity != null)
            {
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SeverityConfig>>(getSeverity);
                // The first matching name wins. With no match, severityConfig keeps all parts
                // null, which the defaulting below turns into zero.
                foreach (var severity in result)
                {
                    if (incident.Severity.ToString() == severity.SeverityName)
                    {
                        severityConfig.SeverityName = severity.SeverityName;
                        severityConfig.Days = severity.Days;
                        severityConfig.Hrs = severity.Hrs;
                        severityConfig.Min = severity.Min;
                        break;
                    }
                }
                // incident.SeverityConfig and severityConfig are the same object, so the zero
                // defaults below also apply to severityConfig. That is why the .Value reads in the
                // TimeSpan can proceed.
                incident.SeverityConfig = severityConfig;
                incident.SeverityConfig.Days = incident.SeverityConfig.Days.HasValue ? incident.SeverityConfig.Days : 0;
                incident.SeverityConfig.Hrs = incident.SeverityConfig.Hrs.HasValue ? incident.SeverityConfig.Hrs : 0;
                incident.SeverityConfig.Min = incident.SeverityConfig.Min.HasValue ? incident.SeverityConfig.Min : 0;

                var CurrentDate = DateTime.UtcNow;
                // For example, Days 1, Hrs 2, Min 30 gives a target 1 day 2 hours 30 minutes after
                // now. A severity with no matching entry gives a target of now.
                var ToDaysFromDate = new TimeSpan(severityConfig.Days.Value, severityConfig.Hrs.Value, severityConfig.Min.Value, 0);
                incident.TargetDate = CurrentDate.Add((TimeSpan)ToDaysFromDate);
            }
            return severityConfig;
        }

        /// <summary>
        /// Appends one line to IncidentUpdateComments for each tracked field that differs between
        /// the incoming and the existing incident. Most fields count as changed only when the
        /// incoming value is non-null, so a null in the request never records a change for them.
        /// </summary>
        void ValidateIncidentHistory(List<int> assignedToUsers, IncidentHistoryDBO incidentHistory, IncidentDBO incident, IncidentDBO existingIncident, LocationDBO location, DivisionDBO division, string ticketModuleCustomName)
        {
            var _users_repo = new DAL.Repositories.UsersRepo(_connectionString);
            // The organisation time zone is used only to show the due date in local time.
            var timezone = new DAL.Repositories.OrganisationRepo(_conn).GetTimeZoneByOrgId((int)incident.OrganisationId);

            // Track changes and log them in IncidentHistoryDBO
            if (!(existingIncident.AssignedToUsers == null && assignedToUsers == null) &&
                    !(existingIncident.AssignedToUsers != null && assignedToUsers != null &&
                    existingIncident.AssignedToUsers.OrderBy(x => x).SequenceEqual(assignedToUsers.OrderBy(x => x))))
            {
                // The assignee comparison ignores order, so [3,1] against [1,3] adds nothing; null
                // against an empty list counts as a change. An empty or null new list is written
                // as "unknown user".
                var userName = assignedToUsers != null && assignedToUsers.Any() ? string.Join(", ", _users_repo.GetUserNameByIds(assignedToUsers)) : "unknown user";
                incidentHistory.IncidentUpdateComments += $"\n{ticketModuleCustomName} assigned to {userName}.";
            }

            // The history text for severity uses the enum value's name.
            if (incident.Severity != null && incident.Severity != existingIncident.Severity)
                incidentHistory.IncidentUpdateComments += "\nSeverity updated to " + $"{incident.Severity}.";


            // The site line uses the name from the location returned by ValidateAndUpdateLocation,
            // so that object must match the new LocationId.
            if (incident.LocationId != null && incident.LocationId != existingIncident.LocationId)
                incidentHistory.IncidentUpdateComments += "\nSite updated to " + $"{location.LocationName}.";


            // The reporter's display name is looked up fresh by the new UserId.
            if (incident.UserId != null && incident.UserId != existingIncident.UserId)
            {
                var user = _users_repo.GetUserById((int)incident.UserId);
                incidentHistory.IncidentUpdateComments += "\nReported by updated to " + $"{user.DisplayName}.";
            }
            // The raw id strings are compared as text, so "1,2" against "2,1" counts as a change.
            if (existingIncident.UsersInvolved != incident.UsersInvolved)
            {
                // Case 1: If the incident has users involved
                if (incident.Users != null && incident.Users.Count > 0 && !string.IsNullOrWhiteSpace(incident.UsersInvolved))
                {
                    // Step 1: Ensure the comma-separated string is cleaned up (remove empty or invalid IDs)
                    var validUserIds = incident.UsersInvolved.Split(',')
                        .Select(id => int.TryParse(id.Trim(), out int userId) ? userId : 0)  // Parse to int
                        .Where(id => id > 0)  // Filter out zero or invalid IDs
                        .ToList();

                    // Step 2: Fetch user names for those valid IDs
                    var involvedUserNames = validUserIds.Any()
                        ? new DAL.Repositories.UsersRepo(_connectionString).GetUserNameByIds(validUserIds)
                        : new List<string>();

                    // Step 3: Append involved users to the incident history
                    incidentHistory.IncidentUpdateComments += "\nUsers involved updated to " + string.Join(", ", involvedUserNames) + ".";
                }
                else
                {
                    // Case 2: If no users are involved (or incident.Users is null or empty)
                    incidentHistory.IncidentUpdateComments += "\nUsers involved removed.";
                }
            }
            // Null and empty are treated as equal here, so clearing an already empty value adds no
            // line.
            if (!string.Equals(existingIncident.OthersInvolved ?? string.Empty, incident.OthersInvolved ?? string.Empty))
            {
                incidentHistory.IncidentUpdateComments += (!string.IsNullOrWhiteSpace(incident.OthersInvolved))
                    ? "\nOthers involved updated to " + $"{incident.OthersInvolved}."
                    : "\nOthers involved removed.";
            }


            // The category line takes its name from the division returned by
            // ValidateAndUpdateDivision.
            if (incident.DivisionId != null && incident.DivisionId != existingIncident.DivisionId)
                incidentHistory.IncidentUpdateComments += "\nCategory updated to " + $"{division.DivisionName}.";

            if (incident.DueDate != null && incident.DueDate != existingIncident.DueDate)
            {
                // The stored due date is converted to organisation local time and formatted as,
                // for example, "05-Mar-2024".
                var dueDateUpdated = DAL.Helpers.TimeConverter.LocalTime(incident.DueDate.Value, timezone).ToString("dd-MMM-yyyy");
                incidentHistory.IncidentUpdateComments += "\nDue Date updated to " + $"{dueDateUpdated}";
            }
        }

        /// <summary>
        /// Sends one inform-to notification per user who set a preference for the Tickets module,
        /// Open status and this incident's site. The reporter is excluded and duplicates are
        /// removed, so no user gets two events.
        /// </summary>
        void SendInformToIncidentNotification(IncidentDBO incident)
        {
            var repo = new DAL.Repositories.TaltetorRepo(_connectionString);
            var moduleId = repo.GetMimetoModuleIdByModuleName("Tickets");
            var informToUsers = _repo.GetInformToUsersFromPreferences((int)incident.OrganisationId, moduleId, IncidentStatus.Open.ToString(), (int)incident.LocationId).Where(userId => userId != (int)incident.UserId).Distinct().ToList();
            if (informToUsers != null && informToUsers.Count > 0)
            {
                foreach (var userId in informToUsers)
                {
                    // Each event carries only the incident id and the recipient id.
                    Event eventObject = new Event(Events.INFORM_TO_INCIDENT_CREATION_NOTIFICATION.ToString());
                    eventObject.Add("IncidentId", incident.Id);
                    eventObject.Add("InformToUserId", userId);
                    LogInfo("Pushing Inform-To Incident Notification object to NSQ");
                    LogInfo("NotificationObject: {@Object}", eventObject);
                    NsqHelper.AddToNSQ(eventObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, incident.OrganisationId);
                }
            }
        }

        /// <summary>
        /// Access is granted when the site lookup for this user and location returns a row with a
        /// positive Id.
        /// </summary>
        public bool CheckIfUserIdHasAccessToSite(int UserId, int? LocationId)
        {
            var site = new DAL.Repositories.UsersRepo(_conn).GetIncidentSiteByUserIdAndLocationId(UserId, (int)LocationId);
            return site != null && site.Id > 0;
        }

        /// <summary>
        /// Chooses the notification event from the status position value. Positions 2 and 6 raise
        /// the two closure-validation events, 4 raises the reopen event, and any other value sends
        /// nothing.
        /// </summary>
        void SendIncidentStatusUpdateEmail(int incidentId, int incidentStatusPosition, int closedById = 0)
        {
            var repo = new DAL.Repositories.TaltetorRepo(_connectionString);
            var moduleId = repo.GetMimetoModuleIdByModuleName("Tickets");

            // Each event carries the incident id and closedById, which defaults to 0 when the
            // caller omits it.
            switch (incidentStatusPosition)
            {
                case 2:
                    Event eventObject1 = new Event(Events.INCIDENT_CLOSURE_NOTIFICATION_VALIDATION_1.ToString());
                    eventObject1.Add("IncidentId", incidentId);
                    eventObject1.Add("ClosedById", closedById);
                    LogInfo("Pushing Incident Closure Validation Level 1 Notification object to NSQ");
                    LogInfo("NotificationObject: {@Object}", eventObject1);
                    NsqHelper.AddToNSQ(eventObject1, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, _currentUserDetails.OrgId);
                    break;

                case 6:
                    Event eventObject2 = new Event(Events.INCIDENT_CLOSURE_NOTIFICATION_VALIDATION_2.ToString());
                    eventObject2.Add("IncidentId", incidentId);
                    eventObject2.Add("ClosedById", closedById);
                    LogInfo("Pushing Incident Closure Validation Level 2 Notification object to NSQ");
                    LogInfo("NotificationObject: {@Object}", eventObject2);
                    NsqHelper.AddToNSQ(eventObject2, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, _currentUserDetails.OrgId);
                    break;

                case 4:
                    Event eventObject4 = new Event(Events.INCIDENT_REOPEN_NOTIFICATION.ToString());
                    eventObject4.Add("IncidentId", incidentId);
                    eventObject4.Add("ClosedById", closedById);
                    LogInfo("Pushing Incident Reopen Notification object to NSQ");
                    LogInfo("NotificationObject: {@Object}", eventObject4);
                    NsqHelper.AddToNSQ(eventObject4, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, _currentUserDetails.OrgId);
                    break;

            }
        }
    }
}

/*
 * Submits a permit to work for validation. It loads the organisation and its PTW preferences,
 * checks the permit exists and, for geofenced sites, that coordinates were sent. It then sets the
 * sent status and takes a snapshot of the previous data. A versioned status update must succeed
 * before anything else is written; when it does, the code stores a validation row, an optional
 * location row, users-involved rows and a history comment. It then builds the recipient list and,
 * for online permits, pushes a notification event to NSQ. It ends with an audit entry comparing
 * previous and current sections. The shared `_repo`, `_conn` and `_currentUserDetails` come from
 * the rest of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;


namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {

        /// <summary>
        /// Returns a response that starts as Fail; only a full pass sets Success, with the new
        /// validation id and the version number to report. Any exception is caught and turned into
        /// an Error response.
        /// </summary>
        public async Task<BaseResponse> ValidatePermitToWorkAsync(int orgId, PermitToWorkValidationDBO permitToWork, int permitId)
        {

            // Every early return below relies on this Fail default, and only some of them add an
            // HTTP status code.
            BaseResponse result = new BaseResponse(ResponseStatus.Fail);
            try
            {


                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    result.Message = "No Organisation found for given orgId";
                    result.HttpStatusCode = 404;
                    return result;
                }
                // The preferences can deserialize to null, so every later use of `ptwPreferences`
                // goes through null-conditional access.
                var ptwPreferences = JsonConvert.DeserializeObject<PtwPreferences>(organisation.PtwPreferencesJson);

                List<PtwCustomStatus> customStatusNames = ptwPreferences?.PtwStatusNames;
                string orgTimeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

                var existingPermitToWork = _repo.GetWorkPermitDetailsByPermitId(permitId, orgId);
                if (existingPermitToWork == null)
                {
                    result.Message = "Permit to work not found for the given permit to work id";
                    result.HttpStatusCode = 404;
                    return result;
                }

                // Coordinates are required only when the permit's site is in the geofence list. A
                // permit without a SiteId makes `.Value` throw, and the catch block reports that
                // as a generic error.
                if (ptwPreferences?.PTWGeofenceEnabledSites?.Contains(existingPermitToWork.SiteId.Value) == true &&
                     (!permitToWork.Latitude.HasValue || !permitToWork.Longitude.HasValue))
                {
                    result.Message = "Latitude and Longitude are required for this geofenced site.";
                    return result;
                }

                // If the PERMIT_SENT lookup returns nothing, PtwStatusId keeps whatever the caller
                // supplied.
                PtwStatusDBO statusLookup = await _repo.GetPtwStatusById((int)WorkPermitStatus.PERMIT_SENT);
                if (statusLookup != null)
                {
                    permitToWork.PtwStatusId = statusLookup.Id;
                }
                if (customStatusNames != null && customStatusNames.Any())
                {
                    // Matches on the incoming PermitToWorkStatus, not on the PtwStatusId set just
                    // above. That value must be present, or `.Value` throws. For example, an entry
                    // with StatusId 3 whose PastTenseName is "Sent" sets the custom name to
                    // "Sent".
                    var matchingStatus = customStatusNames.FirstOrDefault(s => s.StatusId == (int)permitToWork.PermitToWorkStatus.Value);
                    if (matchingStatus != null)
                    {
                        permitToWork.PtwStatusCustomName = matchingStatus.PastTenseName;
                    }
                }

                // The previous snapshot comes from the stored validation data when there is any.
                // Otherwise it is built from the permit's current data. previousSections feeds the
                // audit comparison at the end.
                var validations = _repo.GetValidationsDataByPermitId(permitId);
                string previousData = string.Empty;
                List<PermitToWorkSection> previousSections = new List<PermitToWorkSection>();
                if (validations == null)
                {
                    var permitPreviousData = _repo.GetWorkPermitDataByPermitId(permitId, orgId);
                    if (permitPreviousData != null && !string.IsNullOrEmpty(permitPreviousData.PermitToWorkChecksString))
                    {
                        permitPreviousData.PermitToWorkChecks = JsonConvert.DeserializeObject<List<PermitToWorkSection>>(permitPreviousData.PermitToWorkChecksString);
                        previousSections = permitPreviousData.PermitToWorkChecks;
                    }
                    // The raw checks string is cleared before serializing, so the snapshot carries
                    // the sections only once, as the parsed list.
                    permitPreviousData.PermitToWorkChecksString = null;
                    previousData = JsonConvert.SerializeObject(permitPreviousData);
                }
                else
                {
                    previousData = validations.PtwData;
                    // The stored PtwData is read back as a PermitToWorkDBO just to pull out its
                    // sections.
                    previousSections = JsonConvert.DeserializeObject<PermitToWorkDBO>(validations.PtwData).PermitToWorkChecks;
                }
                // Serialized after the status id and custom name are set, so both are stored.
                // PtwVersion is assigned later, so this JSON keeps the version the caller sent.
                string data = JsonConvert.SerializeObject(permitToWork);
                // Built now but inserted only after the status update succeeds. Both timestamps
                // are UTC here.
                var record = new PtwValidationDBO
                {
                    PtwId = permitId,
                    PtwPreviousData = previousData,
                    PtwData = data,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    RequestedBy = _currentUserDetails.CurentUserId,
                    RequestedOn = DateTime.UtcNow,
                    IssuerAssignedTo = permitToWork.IssuerAssignedTo,
                    ApproverAssignedTo = permitToWork.ApproverAssignedTo
                };
                // A zero result is treated as a version conflict. The method then returns 409 with
                // code PTW_VERSION_CONFLICT before any validation, history or notification data is
                // written.
                int updateRes = _repo.UpdatePermitToWorkStatusDetails(permitId, WorkPermitStatus.PERMIT_SENT, permitToWork);
                if (updateRes == 0)
                {
                    result.Code = "PTW_VERSION_CONFLICT";
                    result.Message = "PTW changed by another user. Reload PTW and retry.";
                    result.HttpStatusCode = 409;
                    result.Data = new { showExtraInfo = true };

                    return result;
                }

                // The version reported to the caller is the stored version plus one; for example,
                // a stored version 4 returns 5.
                permitToWork.PtwVersion =  existingPermitToWork.PtwVersion + 1;
                // The new validation id links the location row and users-involved rows to this
                // submission. It also gates the notification step below.
                int id = _repo.CreatePtwValidation(record);
                if (permitToWork.Latitude.HasValue && permitToWork.Longitude.HasValue)
                {
                    // A location row is written only when both coordinates are present. It records
                    // the status name from the PERMIT_SENT lookup.
                    var activityStatus = new PtwActivityStatusDBO
                    {
                        PtwId = permitId,
                        PtwValidationId = id,
                        PtwActivityStatus = statusLookup.Name,
                        Latitude = permitToWork.Latitude,
                        Longitude = permitToWork.Longitude,
                        CreatedBy = _currentUserDetails.CurentUserId
                    };
                    activityStatus.Id = _repo.CreatePtwActivityStatus(activityStatus);
                }
                if (ptwPreferences?.EnableUserInvolvedAssociation == true &&
                   permitToWork.PtwUsersInvolved != null && permitToWork.PtwUsersInvolved.Any())
                {
                    // A single entity object is reused, with UserId overwritten before each
                    // insert, so one insert call is made per user id.
                    var entityWorkers = new PtwUsersInvolved
                    {
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        PtwId = permitId,
                        ValidationId = id
                    };

                    foreach (var userId in permitToWork.PtwUsersInvolved)
                    {
                        entityWorkers.UserId = userId;
                        _repo.AddPtwUsersInvolved(entityWorkers);
                    }
                }

                if (ptwPreferences?.EnableUserInvolvedAssociation == true &&
                    !string.IsNullOrWhiteSpace(permitToWork.PtwOtherUsersInvolved))
                {
                    // Splits the free-text names on commas and trims each one. Empty entries are
                    // kept: "Ann, ,Bob" yields "Ann", "" and "Bob".
                    var workerNames = permitToWork.PtwOtherUsersInvolved
                        .Split(',')
                        .Select(name => name.Trim())
                        .ToList();
                    // A separate object is used for the named workers, so WorkerName is set here
                    // and UserId is never set on it.
                    var entityWorkers = new PtwUsersInvolved
                    {
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        PtwId = permitId,
                        ValidationId = id
                    };

                    foreach (var worker in workerNames)
                    {
                        entityWorkers.WorkerName = worker;
                        _repo.AddPtwUsersInvolved(entityWorkers);
                    }
                }

                string userInvolvedNames = string.Empty;
                // Resolves the involved user ids to names, joined with ", ". The result is
                // compared to the permit's stored UsersInvolved text to decide whether the history
                // comment mentions them.
                if (permitToWork.PtwUsersInvolved != null && permitToWork.PtwUsersInvolved.Any())
                {
                    var usersRepo = new UsersRepo(_conn);
                    var userNames = usersRepo.GetUserNameByIds(permitToWork.PtwUsersInvolved);
                    userInvolvedNames = string.Join(", ", userNames);
                }

                string assignedUserName = string.Empty;
                string actionDescription = string.Empty;
                string userInvolvedComments = string.Empty;

                // Because `data` is always serialized JSON, this branch in practice depends on
                // `previousData` being non-blank.
                if (!string.IsNullOrWhiteSpace(previousData) && !string.IsNullOrWhiteSpace(data))
                {
                    // The label falls back in order: the custom past-tense name, then the enum
                    // name with underscores replaced ("PERMIT_SENT" becomes "PERMIT SENT"), then
                    // "Unknown Status". A zero or undefined id gets the last fallback.
                    string friendlyStatusName = !string.IsNullOrWhiteSpace(permitToWork.PtwStatusCustomName)
                        ? permitToWork.PtwStatusCustomName
                        : (permitToWork.PtwStatusId != 0 && Enum.IsDefined(typeof(WorkPermitStatus), permitToWork.PtwStatusId))
                            ? ((WorkPermitStatus)permitToWork.PtwStatusId).ToString().Replace("_", " ")
                            : "Unknown Status";
                    actionDescription = $"Status changed to {friendlyStatusName}.\n";
                    // An assigned issuer wins over an assigned approver, so only one assignment
                    // line is ever added. When no role name is configured, the issuer label falls
                    // back to an empty string and the approver label to "Approver".
                    if (permitToWork.IssuerAssignedTo != null)
                    {
                        var customStatusNameForIssuer = ptwPreferences?.PtwRoleNames.FirstOrDefault(r => r.RoleId == (int)(PtwRole.ISSUER))?.DisplayName ?? string.Empty;
                        assignedUserName = new UsersRepo(_conn).GetUserDisplayName(permitToWork.IssuerAssignedTo);
                        actionDescription += $"\nAssigned {customStatusNameForIssuer}: {assignedUserName}";
                    }
                    else if (permitToWork.ApproverAssignedTo != null)
                    {
                        var customStatusNameForIssuer = ptwPreferences?.PtwRoleNames.FirstOrDefault(r => r.RoleId == (int)(PtwRole.APPROVER))?.DisplayName ?? "Approver";
                        assignedUserName = new UsersRepo(_conn).GetUserDisplayName(permitToWork.ApproverAssignedTo);
                        actionDescription += $"\nAssigned {customStatusNameForIssuer}: {assignedUserName}";

                    }
                }
                // The users-involved line is appended only when the names differ from the stored
                // text. It goes on a new line if the description already has content.
                if (!string.IsNullOrWhiteSpace(userInvolvedNames) && userInvolvedNames != existingPermitToWork.UsersInvolved)
                {
                    userInvolvedComments = $"Users Involved: {userInvolvedNames}";
                    actionDescription += !string.IsNullOrWhiteSpace(actionDescription) ? $"\n{userInvolvedComments}" : userInvolvedComments;
                }
                string commentsOfUserInvolved = permitToWork.PtwOtherUsersInvolved;
                // The other-users line is appended only when the free text differs from what the
                // permit already stores.
                if (!string.IsNullOrWhiteSpace(commentsOfUserInvolved) && commentsOfUserInvolved != existingPermitToWork.PtwOtherUsersInvolved)
                {
                    var otherUserInvolvedComments = $"Other Users Involved: {commentsOfUserInvolved}";
                    actionDescription += !string.IsNullOrWhiteSpace(actionDescription) ? $"\n{otherUserInvolvedComments}" : otherUserInvolvedComments;
                }
                // The history entry is always written as PERMIT_SENT. Its comment can be empty
                // when no snapshot branch or change line applied.
                var historyRecord = new PermitToWorkHistoryDBO
                {
                    EntityId = permitId,
                    EntityType = PtwEntityType.PERMIT_TO_WORK,
                    Comments = actionDescription,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    PtwStatus = WorkPermitStatus.PERMIT_SENT,
                    CommentedBy = _currentUserDetails.CurentUserId
                };

                _repo.CreateWorkPermitHistory(historyRecord);
                // Success is set before notifications and the audit log run. An exception after
                // this point flips the status to Error, but the rows written above remain.
                result.Status = ResponseStatus.Success;
                result.Data = new { Id = id, version = permitToWork.PtwVersion };

                List<string> jobTypeNames = _repo.GetJobTypeNamesByPtwId(permitId);
                string jobType = string.Join(", ", jobTypeNames);
                // The preferences JSON is parsed a second time only to read the preferred
                // communication settings.
                var preferredCommunication = JsonConvert.DeserializeObject<PtwPreferences>(organisation.PtwPreferencesJson)?.PreferredCommunication;

                var userDetails = new UsersRepo(_conn).GetUserById(record.RequestedBy.Value);
                // The display name falls back in order: DisplayName, then "First Last" if either
                // part is present, then "A User".
                string statusChangedByUserDisplayName = !string.IsNullOrWhiteSpace(userDetails.DisplayName)
                                            ? userDetails.DisplayName
                                            : (!string.IsNullOrWhiteSpace(userDetails.FirstName) || !string.IsNullOrWhiteSpace(userDetails.LastName))
                                                    ? userDetails.FirstName + " " + userDetails.LastName
                                                    : "A User";
                var siteName = new IncidentsRepo(_conn).GetSiteNameBySiteId(existingPermitToWork.SiteId.Value);
                var currentDate = DateTime.UtcNow;
                // Converted to the organisation's time zone only for the notification text. The
                // validation row was already inserted with the UTC value.
                record.RequestedOn = TimeConverter.LocalTime(record.RequestedOn.Value, orgTimeZone);
                var requestedOnTime = record.RequestedOn?.ToString(System.Configuration.ConfigurationManager.AppSettings["DATE_FORMAT"]);
                // Uses the permit's start date if it is now or later (compared in UTC), otherwise
                // today's date at midnight. A null start date makes the comparison false, so today
                // is used.
                string startDate = existingPermitToWork.PermitToWorkStartDate >= currentDate
                ? existingPermitToWork.PermitToWorkStartDate?.ToString(System.Configuration.ConfigurationManager.AppSettings["PTW_START_DATE_FORMAT"])
                : new DateTime(currentDate.Year, currentDate.Month, currentDate.Day).ToString(System.Configuration.ConfigurationManager.AppSettings["PTW_START_DATE_FORMAT"]);
                // These tuples are filled by reference in the repository call below. Item1 lists
                // drive the issuer route and Item2 lists the approver route.
                Tuple<List<int>, List<int>, List<int>> relatedUsers = new Tuple<List<int>, List<int>, List<int>>(new List<int>(), new List<int>(), new List<int>());
                Tuple<List<int>, List<int>, List<int>> samecompanyUsers = new Tuple<List<int>, List<int>, List<int>>(new List<int>(), new List<int>(), new List<int>());
                // Recipients are built and notifications sent only when a validation row id came
                // back.
                if (id != 0)
                {
                    var recipientUserIds = new List<int>();
                    string nextPTWStatus = string.Empty;
                    // Recipients come from the assigned issuer, else the assigned approver, else
                    // the site and company lookup. In the lookup, same-company users are preferred
                    // over the wider list. If both lookup lists are empty, no recipient is added
                    // and NextStatus stays empty.
                    if (permitToWork.IssuerAssignedTo != null)
                    {
                        recipientUserIds.Add(permitToWork.IssuerAssignedTo.Value);
                        nextPTWStatus = WorkPermitStatus.PERMIT_SENT_TO_ISSUER.ToString();
                    }
                    else if (permitToWork.ApproverAssignedTo != null)
                    {
                        recipientUserIds.Add(permitToWork.ApproverAssignedTo.Value);
                        nextPTWStatus = WorkPermitStatus.PERMIT_SENT_TO_APPROVER.ToString();
                    }
                    else
                    {

                        _repo.GetUserExistsInSiteAndCompany(existingPermitToWork.SiteId.Value, existingPermitToWork.CompanyId.Value, orgId, ref relatedUsers, ref samecompanyUsers);
                        if (relatedUsers.Item1.Count() > 0)
                        {
                            recipientUserIds.AddRange(samecompanyUsers.Item1.Count() > 0 ? samecompanyUsers.Item1 : relatedUsers.Item1);
                            nextPTWStatus = WorkPermitStatus.PERMIT_SENT_TO_ISSUER.ToString();
                        }
                        else if (relatedUsers.Item2.Count() > 0)
                        {
                            recipientUserIds.AddRange(samecompanyUsers.Item2.Count() > 0 ? samecompanyUsers.Item2 : relatedUsers.Item2);
                            nextPTWStatus = WorkPermitStatus.PERMIT_SENT_TO_APPROVER.ToString();
                        }

                    }
                    // People already on the permit (issuer, reviewer, approver, requester) are
                    // added as well. Nothing removes duplicates, so one id can appear twice.
                    if (existingPermitToWork.IssuedBy != null)
                    {   
                        recipientUserIds.Add(existingPermitToWork.IssuedBy.Value);
                    }
                    if (existingPermitToWork.ReviewedBy != null)
                    {
                        recipientUserIds.Add(existingPermitToWork.ReviewedBy.Value);
                    }
                    if (existingPermitToWork.ApprovedBy != null)
                    {
                        recipientUserIds.Add(existingPermitToWork.ApprovedBy.Value);
                    }
                    if (existingPermitToWork.RequestedBy != null)
                    {
                        recipientUserIds.Add(existingPermitToWork.RequestedBy.Value);
                    }
                    var  permitToWorkUsers =string.Empty;
                    var ptwUsers = new UsersRepo(_conn).GetUsersForPTWNotifications(orgId);
                    if (ptwUsers != null && ptwUsers.Any())
                    {
                        permitToWorkUsers = JsonConvert.SerializeObject(ptwUsers);
                    }

                    if (recipientUserIds != null && recipientUserIds.Any())
                    {
                        // The list is replaced by the user ids the site lookup returns for these
                        // candidates. This keeps only users that lookup relates to the permit's
                        // site.
                        recipientUserIds = _repo.GetUsersRelatedToSiteId(existingPermitToWork.SiteId.Value, recipientUserIds).Select(siteUser => siteUser.UserId.Value).ToList();
                    }

                    // The event is queued only for permits flagged online (IsOnline equals 1).
                    // Lists travel as JSON strings, and missing values as empty strings.
                    if (existingPermitToWork.IsOnline == 1)
                    {
                        var eventType = Events.NOTIFICATION_TO_ALL_EXCEPT_REQUESTER;
                        var notificationObj = new Event(eventType.ToString());
                        notificationObj.Add("PtwId", permitId);
                        notificationObj.Add("PermitToWorkUID", existingPermitToWork.PermitToWorkUId);
                        notificationObj.Add("StringUserIds", JsonConvert.SerializeObject(recipientUserIds));
                        notificationObj.Add("StringReceiveAllPtwUserIds", permitToWorkUsers);
                        notificationObj.Add("StatusChangeByUserDisplayName", statusChangedByUserDisplayName);
                        notificationObj.Add("StartDate", startDate);
                        notificationObj.Add("RequestedOnTime", requestedOnTime);
                        notificationObj.Add("JobType", jobType);
                        notificationObj.Add("SiteName", siteName);
                        notificationObj.Add("OrganisationId", orgId);
                        notificationObj.Add("WorkLocation", !string.IsNullOrWhiteSpace(existingPermitToWork.WorkLocation) ? existingPermitToWork.WorkLocation : string.Empty);
                        notificationObj.Add("ModeOfNotifications", preferredCommunication != null ? JsonConvert.SerializeObject(preferredCommunication) : string.Empty);
                        notificationObj.Add("AssignedUserDisplayName", !string.IsNullOrWhiteSpace(assignedUserName) ? assignedUserName : string.Empty);
                        notificationObj.Add("NextStatus", nextPTWStatus);
                        notificationObj.Add("CustomStatusNames", JsonConvert.SerializeObject(customStatusNames));
                        LogInfo("Pushing Permit to Work to NSQ ");
                        LogInfo("NotificationObject: {@Object}", object1: notificationObj);
                        // The NSQ topic name is read from app settings at send time, and no
                        // partition key is given.
                        NsqHelper.AddToNSQ(notificationObj, System.Configuration.ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], partition_key: null);
                    }
                }
                // AllowAttachments is nulled on both section lists so that field does not show in
                // the audit comparison. The current checks list must not be null here.
                permitToWork.PermitToWorkChecks.ForEach(section =>
                {
                    section.AllowAttachments = null;
                });
                previousSections.ForEach(section =>
                {
                    section.AllowAttachments = null;
                });
                // Both audit objects share the permit UID, site and job types. They differ only in
                // their sections, so the logged change is about section content.
                var currentDataForAudit = new AuditLogPtwDTO
                {
                    PermitToWorkUid = existingPermitToWork.PermitToWorkUId,
                    Site = siteName,
                    TypeOfPermit = jobType,
                    Sections = permitToWork.PermitToWorkChecks
                };
                var previousDataForAudit = new AuditLogPtwDTO
                {
                    PermitToWorkUid = existingPermitToWork.PermitToWorkUId,
                    Site = siteName,
                    TypeOfPermit = jobType,
                    Sections = previousSections
                };
                // Logged as a CREATE change with the PERMIT_SENT status id. This runs after the
                // notification, so an audit failure still leaves the notification sent.
                await LogAuditAsync(permitId, AuditLogEntityType.PERMIT_TO_WORK, AuditLogChangeType.CREATE, previousDataForAudit, currentDataForAudit, (int?)WorkPermitStatus.PERMIT_SENT);
            }
            catch (Exception ex)
            {
                // The caller gets only a generic message, while the exception itself goes to the
                // error log.
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
                LogError(ex);
            }
            return result;

            }
        
    }
}

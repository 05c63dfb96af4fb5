/*
 * Creates a permit to work in one database transaction. It first validates dates, geofence
 * coordinates, site image ids and working-hour limits against the organisation's PTW preferences.
 * It then builds the permit UID from job type, site, organisation and company short codes, inserts
 * the permit and its markers, assets, involved users, job types, history and checks, and commits.
 * After the commit it works out who should act next, sends notification and consent events through
 * NSQ for online permits, and writes an audit entry. The request object is filled in along the way
 * with its id, UID, status names and creator fields, and is returned as the response data.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        /// <summary>
        /// Validation problems return Fail with a message. Exceeding working hours, or an exception
        /// before the commit, returns Error. The result is Success once the transaction commits.
        /// The connection opened here is always closed in finally.
        /// </summary>
        public async Task<BaseResponse> CreatePermitToWork(CreatePermitToWorkDBO permitToWork, int organisationId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            // Dates are compared by calendar day in UTC, so a start date of today is accepted at
            // any hour. Yesterday's date is rejected before any database work.
            if ((permitToWork.PermitToWorkStartDate.HasValue && permitToWork.PermitToWorkStartDate.Value.Date < DateTime.UtcNow.Date) ||
                (permitToWork.PermitToWorkEndDate.HasValue && permitToWork.PermitToWorkEndDate.Value.Date < DateTime.UtcNow.Date))
            {
                response.Message = "Permit To Work Start or End Date cannot be in the past.";
                return response;
            }

            DbTransaction trans = null;
            // Set right after Commit so the catch block knows whether a rollback is still
            // possible. Failures during the notification and audit steps then leave the Success
            // response intact.
            bool committed = false;
            try
            {
                _conn.Open();
                trans = _conn.BeginTransaction();
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(organisationId);

                if (org == null || org.PtwPreferencesJson == null)
                {
                    response.Message = "No Organisation found or PTW preferences missing for given orgId";
                    return response;
                }

                var preferences = JsonConvert.DeserializeObject<PtwPreferences>(org.PtwPreferencesJson);
                var organisationPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(organisationId);
                // PageFlags is a JSON array of objects. The entry holding a PtwUIDFormatOptions
                // key, if any, decides below whether the UID follows the configured format or the
                // default short code combination.
                var PageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);
                var result = PageFlags.FirstOrDefault(p => p.ContainsKey("PtwUIDFormatOptions"));
                

                // Without an explicit status id, a new permit starts as RequestPermitToWork. The
                // organisation's custom past-tense name for that status, if defined, is kept for
                // the history message.
                permitToWork.PermitToWorkStatus = permitToWork.PtwStatusId.HasValue ? (WorkPermitStatus)permitToWork.PtwStatusId.Value : WorkPermitStatus.RequestPermitToWork;

                var currentPtwStatus = preferences?.PtwStatusNames;

                if (currentPtwStatus != null && currentPtwStatus.Any())
                {
                    var CurrentPtwStatus = currentPtwStatus.FirstOrDefault(ps => ps.WorkPermitStatusId == (int)permitToWork.PermitToWorkStatus);

                    if (CurrentPtwStatus != null)
                    {
                        permitToWork.PtwStatusCustomName = CurrentPtwStatus.PastTenseName;
                    }
                }

                // Geofencing check: requires valid coordinates for geofenced sites
                if (preferences.PTWGeofenceEnabledSites?.Contains(permitToWork.SiteId.Value) == true &&
                    (!permitToWork.Latitude.HasValue || !permitToWork.Longitude.HasValue))
                {
                    // The geofence list is compared against SiteId.Value, which is also read by
                    // later steps. Sites outside that list accept permits without coordinates.
                    response.Message = "Latitude and Longitude are required for this geofenced site.";
                    return response;
                }

                // Validation: Ensure all provided SiteImageIds exist in the database for the given SiteId
                if (permitToWork.SiteMarkers != null && permitToWork.SiteMarkers.Any())
                {
                    // Each distinct image id across the markers must belong to the permit's site.
                    // For example, markers on images 4, 4 and 9 when the site owns only image 4
                    // fail with "Invalid SiteImageIds: 9".
                    var providedSiteImageIds = permitToWork.SiteMarkers.Select(sm => sm.SiteImageId).Distinct().ToList();
                    var existingSiteImageIds = _repo.GetSiteImageIdsForSite(permitToWork.SiteId.Value);

                    var invalidSiteImageIds = providedSiteImageIds.Except(existingSiteImageIds).ToList();
                    if (invalidSiteImageIds.Any())
                    {
                        response.Status = ResponseStatus.Fail;
                        response.Message = $"Invalid SiteImageIds: {string.Join(", ", invalidSiteImageIds)} for SiteId: {permitToWork.SiteId}";
                        return response;
                    }
                }

                // Job type ids are gathered from the single JobTypeId and from the untyped
                // JobTypeIds value. Duplicates between the two are not removed, so the same id can
                // appear twice.
                List<int> jobTypeIds = new List<int>();
                if (permitToWork.JobTypeId != null)
                {
                    jobTypeIds.Add(permitToWork.JobTypeId.Value);
                }
                if (permitToWork.JobTypeIds != null)
                {
                    // JobTypeIds is an untyped object. A long is taken as one id; any other
                    // enumerable has each element converted to int; any other shape adds nothing.
                    if (permitToWork.JobTypeIds is long)
                    {
                        jobTypeIds.Add((int)permitToWork.JobTypeIds);
                    }
                    else if (permitToWork.JobTypeIds is IEnumerable)
                    {
                        foreach (var id in (IEnumerable)permitToWork.JobTypeIds)
                        {
                            jobTypeIds.Add(Convert.ToInt32(id));
                        }
                    }
                }

                // The working-hours check runs only when preferences define a default end time and
                // the request has a start time. The start is converted with ConvertToIST, and only
                // its time of day is compared.
                if (preferences.PtwActivityTimings != null && permitToWork.PtwStartTime != null && preferences.PtwActivityTimings.DefaultEndTime != null)
                {
                    TimeSpan? ActualPtwStartTime = ConvertToIST(permitToWork.PermitToWorkStartDate, permitToWork.PtwStartTime)?.TimeOfDay;
                    TimeSpan? DefaultPtwEndTime = preferences.PtwActivityTimings.DefaultEndTime;

                    // If either time is null the comparison is false and the permit passes. For
                    // example, a start at 19:30 against a default end of 18:00 is rejected unless
                    // at least one of the permit's job types is in AllowExceedEndTimeJobTypes.
                    if (ActualPtwStartTime > DefaultPtwEndTime)
                    {
                        var isValid = preferences.PtwActivityTimings.AllowExceedEndTimeJobTypes != null &&
                            preferences.PtwActivityTimings.AllowExceedEndTimeJobTypes.Any() &&
                            jobTypeIds.Any(j => preferences.PtwActivityTimings.AllowExceedEndTimeJobTypes.Contains(j));

                        if (!isValid)
                        {
                            response.Status = ResponseStatus.Error;
                            response.Message = "A PTW of the selected job type(s) cannot be created for work beyond the working hours";
                            return response;
                        }
                    }
                }

                // Short codes are read inside the transaction. An empty result rolls back and
                // stops creation, because both UID paths below need them.
                var jobTypeShortCodes = _repo.GetJobTypeShortCodesByIds(jobTypeIds, organisationId, trans);
                if (jobTypeShortCodes == null || !jobTypeShortCodes.Any())
                {
                    trans.Rollback();
                    response.Message = "Failed to retrieve job type short codes.";
                    return response;
                }
                var shortCodeCombination = _repo.GetShortCodeByOrgId(organisationId, permitToWork, trans);

                var ptwShortCodeDTO = new PtwShortCodeDTO
                {
                    JobTypesShortCodes = jobTypeShortCodes,
                    SiteShortCode = shortCodeCombination.SiteShortCode,
                    OrganisationShortCode = shortCodeCombination.OrganisationShortCode,
                    CompanyShortCode = shortCodeCombination.CompanyShortCode
                };

                string ptwUid;
                // A PtwUIDFormatOptions flag selects the configurable UID generator. Otherwise the
                // UID is the default short code combination built from the site, organisation,
                // company and job type codes.
                if (result != null && result.Any())
                {
                    ptwUid = await GeneratePtwUidAsync(organisationId, ptwShortCodeDTO, result);
                }
                else
                {
                    string ptwShortCodeCombination = await GetPtwShortCodeCombination(shortCodeCombination, preferences, organisationId, jobTypeShortCodes);
                    ptwUid = ptwShortCodeCombination;
                }

                permitToWork.PermitToWorkUId = ptwUid;
                var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(organisationId);
                permitToWork.CreatedBy = _currentUserDetails.CurentUserId;
                permitToWork.RequestedBy = _currentUserDetails.CurentUserId;
                permitToWork.ModifiedBy = _currentUserDetails.CurentUserId;
                permitToWork.OrganisationId = organisationId;

                // Each check's value is adjusted from its section's files before the checks are
                // serialised and saved further down.
                foreach (var section in permitToWork.PermitToWorkChecks)
                {
                    foreach (var check in section.Checks)
                    {
                        UpdateCheckValueBasedOnSectionFiles(section, check);
                    }
                }

                string ptwShortCodeCombinationString = string.Empty;
                ptwShortCodeCombinationString = GetShortCodeCombination(shortCodeCombination);

                // StatusUpdatedOn is stamped in UTC only for the listed statuses. A permit created
                // directly in any other status, such as ApprovePermitToWork, keeps whatever value
                // the request carried.
                if (permitToWork.PermitToWorkStatus == WorkPermitStatus.RequestPermitToWork ||
                    permitToWork.PermitToWorkStatus == WorkPermitStatus.IssuePermitToWork ||
                    permitToWork.PermitToWorkStatus == WorkPermitStatus.RejectPermitToWork ||
                    permitToWork.PermitToWorkStatus == WorkPermitStatus.ClosePermitToWork ||
                    permitToWork.PermitToWorkStatus == WorkPermitStatus.ReviewPermitToWork ||
                    permitToWork.PermitToWorkStatus == WorkPermitStatus.CancelledPermitToWork
                    )
                {
                    permitToWork.StatusUpdatedOn = DateTime.UtcNow;
                }

                // The insert returns the new permit id, which every following row (markers,
                // assets, users, job types, history, checks) uses as its key. The version starts
                // at 1.
                permitToWork.Id = _repo.CreatePermitToWork(permitToWork, trans);
                permitToWork.PtwVersion = 1;

                if (permitToWork.SiteMarkers != null && permitToWork.SiteMarkers.Any())
                {
                    foreach (var siteMarker in permitToWork.SiteMarkers)
                    {
                        if (siteMarker.Pins != null && siteMarker.Pins.Any())
                        {
                            // Each pin becomes its own marker row on its marker's site image.
                            // After all inserts, the markers are reloaded by permit id, so the
                            // response carries the stored rows rather than the request's.
                            var siteMarkersList = siteMarker.Pins.Select(pin => new SiteMarkerDBO
                            {
                                SiteImageId = siteMarker.SiteImageId,
                                X = pin.X,
                                Y = pin.Y,
                                PtwId = permitToWork.Id.Value
                            }).ToList();

                            _repo.InsertSiteMarkers(siteMarkersList);
                        }
                    }
                    permitToWork.SiteMarkers = _repo.GetSiteMarkersByPtwId(permitToWork.Id.Value);
                }

                // Ptw Activity History Insert
                if (permitToWork.Latitude.HasValue && permitToWork.Longitude.HasValue)
                {
                    // The activity row always records RequestPermitToWork as its status, whatever
                    // status the permit was created in. It is written only when both coordinates
                    // are present.
                    var ptwActivityStatusDBO = new PtwActivityStatusDBO
                    {
                        PtwId = permitToWork.Id,
                        PtwActivityStatus = WorkPermitStatus.RequestPermitToWork.ToString(),
                        Latitude = permitToWork.Latitude,
                        Longitude = permitToWork.Longitude,
                        CreatedBy = permitToWork.RequestedBy,
                    };

                    ptwActivityStatusDBO.Id = _repo.CreatePtwActivityStatus(ptwActivityStatusDBO);
                }

                // Insert Asset Details
                if (preferences.EnableAssetAssociation == true && permitToWork.AssetIds != null && permitToWork.AssetIds.Any())
                {
                    // Assets are linked only when the organisation enables asset association. Each
                    // link is written active (Status 1), stamped with the current user and UTC
                    // time.
                    foreach (var assetId in permitToWork.AssetIds)
                    {
                        if (permitToWork.Id != null)
                        {
                            var ptwAssetDetails = new PtwAssetDBO
                            {
                                PtwId = (int)permitToWork.Id,
                                AssetId = (int)assetId,
                                CreatedBy = _currentUserDetails.CurentUserId,
                                CreatedOn = DateTime.UtcNow,
                                ModifiedBy = _currentUserDetails.CurentUserId,
                                ModifiedOn = DateTime.UtcNow,
                                Status = 1
                            };
                            _repo.AddAssetToPtw(ptwAssetDetails);
                        }
                    }
                }

                // Insert PtwUsersInvolved Details
                var userInvolvedIds = new List<int?>();
                if (preferences.EnableUserInvolvedAssociation == true && permitToWork.PtwUsersInvolved != null && permitToWork.PtwUsersInvolved.Any())
                {
                    // A single PtwUsersInvolved object is reused for every registered user: UserId
                    // is replaced on each pass, and the returned row id is collected.
                    // userInvolvedIds later feeds the consent message.
                    var ptwUsersInvolved = new PtwUsersInvolved
                    {
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        PtwId = (int)permitToWork.Id,
                    };

                    foreach (var userId in permitToWork.PtwUsersInvolved)
                    {
                        ptwUsersInvolved.UserId = userId;
                        ptwUsersInvolved.Id = _repo.AddPtwUsersInvolved(ptwUsersInvolved);
                        userInvolvedIds.Add(ptwUsersInvolved.Id);
                    }
                }

                if (preferences.EnableUserInvolvedAssociation == true && !string.IsNullOrWhiteSpace(permitToWork.PtwOtherUsersInvolved))
                {
                    // Free-text names are split on commas and trimmed. For example, "Ana, Ben"
                    // adds two rows with WorkerName "Ana" and "Ben" and no UserId. Their ids are
                    // not collected, so these workers are not part of the consent message.
                    var usersInvolved = permitToWork.PtwOtherUsersInvolved.Split(',').Select(name => name.Trim()).ToList();

                    var ptwUsersInvolved = new PtwUsersInvolved
                    {
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        PtwId = (int)permitToWork.Id,
                    };

                    foreach (var userName in usersInvolved)
                    {
                        ptwUsersInvolved.WorkerName = userName;
                        _repo.AddPtwUsersInvolved(ptwUsersInvolved);
                    }
                }

                // Job types are validated only after the permit and its related rows have been
                // written. An invalid id rolls back the transaction and returns Fail.
                foreach (var jobTypeId in jobTypeIds)
                {
                    var isValid = await _repo.IsValidJobTypeForOrganisation(jobTypeId, organisationId, trans);
                    if (!isValid)
                    {
                        trans.Rollback();
                        response.Message = $"JobTypeId {jobTypeId} is not valid for this organisation.";
                        response.Status = ResponseStatus.Fail;
                        return response;
                    }
                }

                // Insert Job Types for Permit To Work 
                foreach (var rec in jobTypeIds)
                {
                    // One active (Status 1) link row per job type id is written inside the
                    // transaction.
                    var ptwJobType = new PermitToWorkJobTypes
                    {
                        PermitToWorkId = (int)permitToWork.Id,
                        JobTypeId = rec,
                        Status = 1,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow,
                    };
                    await _repo.InsertPermitToWorkJobType(ptwJobType, trans);
                }

                // Ptw History Insert

                var ptwHistory = new PermitToWorkHistoryDBO()
                {
                    EntityId = (int)permitToWork.Id,
                    EntityType = PtwEntityType.PERMIT_TO_WORK,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                };

                var user = new UsersRepo(_conn).GetUserById(_currentUserDetails.CurentUserId);
                // A missing display name falls back to first name plus last name, with a null last
                // name treated as empty.
                var userDisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? user.FirstName + " " + (user.LastName ?? "") : user.DisplayName;

                string statusUpdateMessage = string.Empty;
                string assignedPersonDisplayName = string.Empty;
                string assignedPersonRole = string.Empty;
                if (permitToWork.PermitToWorkStatus.HasValue)
                {
                    // The history comment uses the custom past-tense status name when one was
                    // found, else the enum name. For example, it reads "The status has changed to
                    // Requested." when the custom name is Requested.
                    string statusText = string.IsNullOrWhiteSpace(permitToWork.PtwStatusCustomName) ? permitToWork.PermitToWorkStatus.Value.ToString() : permitToWork.PtwStatusCustomName;

                    statusUpdateMessage = $"The status has changed to {statusText}.";

                    // Only the first assigned role is named, in the order issuer, approver,
                    // reviewer, using the preference role names with ids 2, 3 and 4. The same
                    // priority picks the next status after commit.
                    if (permitToWork.IssuerAssignedTo.HasValue)
                    {
                        assignedPersonRole = preferences.PtwRoleNames.FirstOrDefault(r => r.RoleId == 2)?.DisplayName ?? string.Empty;
                        assignedPersonDisplayName = new UsersRepo(_conn).GetUserDisplayName(permitToWork.IssuerAssignedTo);
                    }
                    else if (permitToWork.ApproverAssignedTo.HasValue)
                    {
                        assignedPersonRole = preferences.PtwRoleNames.FirstOrDefault(r => r.RoleId == 3)?.DisplayName ?? string.Empty;
                        assignedPersonDisplayName = new UsersRepo(_conn).GetUserDisplayName(permitToWork.ApproverAssignedTo);
                    }
                    else if (permitToWork.ReviewerAssignedTo.HasValue)
                    {
                        assignedPersonRole = preferences.PtwRoleNames.FirstOrDefault(r => r.RoleId == 4)?.DisplayName ?? string.Empty;
                        assignedPersonDisplayName = new UsersRepo(_conn).GetUserDisplayName(permitToWork.ReviewerAssignedTo);
                    }

                    // The assignee line is appended only when a display name was found, adding a
                    // second line with the role name and the assignee's name.
                    if (!string.IsNullOrEmpty(assignedPersonDisplayName))
                    {
                        statusUpdateMessage += $"\nAssigned {assignedPersonRole}: {assignedPersonDisplayName}";
                    }

                    ptwHistory.Comments = statusUpdateMessage;
                    ptwHistory.PtwStatus = permitToWork.PermitToWorkStatus;
                    ptwHistory.CommentedBy = _currentUserDetails.CurentUserId;
                    ptwHistory.Id = _repo.CreateWorkPermitHistory(ptwHistory);
                }

                permitToWork.CompanyName = _repo.GetCompanyName(permitToWork.CompanyId);

                if (permitToWork.PermitToWorkChecks != null)
                {
                    foreach (var section in permitToWork.PermitToWorkChecks)
                    {
                        section.SectionFiles = section.SectionFiles;

                        foreach (var check in section.Checks)
                        {
                            if (check.Type == "file")
                            {
                                check.Value = check.Value;
                            }
                        }
                    }
                }

                // All checks are stored as one JSON document against the permit id. Json.NET
                // writes "null" for a null list, so the save still runs in that case.
                var checksJson = JsonConvert.SerializeObject(permitToWork.PermitToWorkChecks);

                if (!string.IsNullOrEmpty(checksJson))
                {
                    _repo.CreatePermitToWorkChecks(checksJson, permitToWork.Id);
                }

                if (preferences.EnablePtwClosureSignature == true)
                {
                    // Closure checks are attached only when the organisation requires a closure
                    // signature.
                    AssociateClosureChecksToPtw(permitToWork.Id.Value, organisationId);
                }

                if (preferences.AllowCompanyUsersSelection == true && permitToWork.PtwCompanyUsers != null && permitToWork.PtwCompanyUsers.Any())
                {
                    var InValidRequest = false;
                    // All stops at the first company user that lacks both a company name and an
                    // email, and sets InValidRequest. That case returns Fail without reaching
                    // Commit.
                    permitToWork.PtwCompanyUsers.All(c =>
                    {
                        if (string.IsNullOrWhiteSpace(c.CompanyName) && string.IsNullOrWhiteSpace(c.UserEmail))
                        {
                            InValidRequest = true;
                        }
                        return !InValidRequest;
                    });
                    if (InValidRequest)
                    {
                        response.Message = "Either Company Name or User Email is required.";
                        return response;
                    }
                    await InsertPtwCompanyUsers(permitToWork.Id.Value, organisationId, permitToWork.PtwCompanyUsers, trans);
                }

                // Insert Inspection Details
                if (preferences.EnableInspectionAssociation == true && permitToWork.InspectionIds != null && permitToWork.InspectionIds.Any())
                {
                    // Inspections are linked in one batch call, one row per inspection id, only
                    // when inspection association is enabled.
                    var ptwInspections = permitToWork.InspectionIds.Select(inspectionId => new PtwInspectionDBO { InspectionId = inspectionId, PtwId = permitToWork.Id.Value }).ToList();
                    _repo.AddInspectionsToPtw(ptwInspections);
                }
                // From here on the permit is committed. The later steps read data, notify and
                // audit, and an exception in them is logged without changing the Success status.
                trans.Commit();
                committed = true;
                response.Status = ResponseStatus.Success;
                response.Data = new { permitToWork };
                // Item1, Item2 and Item3 hold candidate users mapped to the Issue, Approve and
                // Review next statuses. The valid list is preferred when it has entries; otherwise
                // the raw list is used.
                var assignedUserId = new Tuple<List<int>, List<int>, List<int>>(new List<int>(), new List<int>(), new List<int>());
                var validAssignedUserId = new Tuple<List<int>, List<int>, List<int>>(new List<int>(), new List<int>(), new List<int>());

                var assignedUserIds = new List<int>();
                string strAssignedUserIds = string.Empty;
                string nextStatus = string.Empty;
                // An explicitly assigned issuer wins over an approver, which wins over a reviewer.
                // Site and company users are looked up only when there is no assignee.
                if (permitToWork.IssuerAssignedTo != null)
                {
                    assignedUserIds.Add(permitToWork.IssuerAssignedTo.Value);
                    nextStatus = WorkPermitStatus.IssuePermitToWork.ToString();
                }
                else if (permitToWork.ApproverAssignedTo != null)
                {
                    assignedUserIds.Add(permitToWork.ApproverAssignedTo.Value);
                    nextStatus = WorkPermitStatus.ApprovePermitToWork.ToString();
                }
                else if (permitToWork.ReviewerAssignedTo != null)
                {
                    assignedUserIds.Add(permitToWork.ReviewerAssignedTo.Value);
                    nextStatus = WorkPermitStatus.ReviewPermitToWork.ToString();
                }
                else
                {
                    // Both tuples are filled by reference with users found for the site and
                    // company in this organisation. The first non-empty role group decides both
                    // the recipients and nextStatus, which stays empty when no group has users.
                    _repo.GetUserExistsInSiteAndCompany(permitToWork.SiteId.Value, permitToWork.CompanyId.Value, organisationId, ref assignedUserId, ref validAssignedUserId);
                    if (assignedUserId.Item1.Count() > 0)
                    {
                        assignedUserIds.AddRange(validAssignedUserId.Item1.Count() > 0 ? validAssignedUserId.Item1 : assignedUserId.Item1);
                        nextStatus = WorkPermitStatus.IssuePermitToWork.ToString();
                    }
                    else if (assignedUserId.Item2.Count() > 0)
                    {
                        assignedUserIds.AddRange(validAssignedUserId.Item2.Count() > 0 ? validAssignedUserId.Item2 : assignedUserId.Item2);
                        nextStatus = WorkPermitStatus.ApprovePermitToWork.ToString();
                    }
                    else if (assignedUserId.Item3.Count() > 0)
                    {
                        assignedUserIds.AddRange(validAssignedUserId.Item3.Count() > 0 ? validAssignedUserId.Item3 : assignedUserId.Item3);
                        nextStatus = WorkPermitStatus.ReviewPermitToWork.ToString();
                    }

                }

                var userRepo = new UsersRepo(_conn);
                var createdByUser = userRepo.GetUserById(permitToWork.RequestedBy.Value);

                // The creator's name falls back from the display name to first and last name, and
                // to "A User" when all of them are blank.
                string createdByUserDisplayName = !string.IsNullOrWhiteSpace(createdByUser.DisplayName) ? createdByUser.DisplayName : ((
                    !string.IsNullOrWhiteSpace(createdByUser.FirstName) || !string.IsNullOrWhiteSpace(createdByUser.LastName)) ?
                    createdByUser.FirstName + " " + createdByUser.LastName : "A User");

                var incidentRepo = new IncidentsRepo(_conn);
                var siteName = incidentRepo.GetSiteNameBySiteId(permitToWork.SiteId.Value);
                var preferredCommunication = JsonConvert.DeserializeObject<PtwPreferences>(org.PtwPreferencesJson).PreferredCommunication;
                // RequestedOn is shifted to the organisation's time zone and then formatted with
                // the DATE_FORMAT app setting. The converted value also replaces the one returned
                // in the response.
                permitToWork.RequestedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(permitToWork.RequestedOn.Value, timeZone);
                var requestedOnTime = permitToWork.RequestedOn?.ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);

                var startDate = permitToWork.PermitToWorkStartDate?.ToString(ConfigurationManager.AppSettings["PTW_START_DATE_FORMAT"]);
                var userIds = new List<int>();
                var receiveNotificationsPtwUids = string.Empty;
                // Users set to receive every PTW notification are serialised as a JSON array. The
                // string stays empty when there are none.
                var receiveAllNotificationsUserIds = new UsersRepo(_conn).GetUsersForPTWNotifications(organisationId);
                if (receiveAllNotificationsUserIds != null && receiveAllNotificationsUserIds.Any())
                {
                    userIds.AddRange(receiveAllNotificationsUserIds);
                }
                if (userIds.Any())
                {
                    receiveNotificationsPtwUids = JsonConvert.SerializeObject(userIds);
                }

                if (assignedUserIds != null && assignedUserIds.Any())
                {
                    // Recipients are narrowed to users related to the permit's site, so an
                    // assigned user outside the site is dropped. The result is serialised even
                    // when empty, as "[]".
                    assignedUserIds = _repo.GetUsersRelatedToSiteId(permitToWork.SiteId.Value, assignedUserIds)
                                      .Select(siteUser => siteUser.UserId.Value).ToList();
                }
                strAssignedUserIds = JsonConvert.SerializeObject(assignedUserIds);
                var jobTypeNames = _repo.GetJobTypeNamesByIds(jobTypeIds, organisationId);

                if (jobTypeNames == null || !jobTypeNames.Any())
                {
                    trans.Rollback();
                    response.Message = "Failed to retrieve job type names.";
                    return response;
                }

                // Job type names are joined into one comma-separated string for the messages, for
                // example "Hot Work, Confined Space".
                string jobType = string.Join(", ", jobTypeNames);

                string customStatusPresent = string.Empty;
                if (currentPtwStatus != null)
                {
                    var CurrentPtwStatus = currentPtwStatus.FirstOrDefault(ps => ps.WorkPermitStatusId == (int)WorkPermitStatus.RequestPermitToWork);

                    if (CurrentPtwStatus != null)
                    {
                        customStatusPresent = CurrentPtwStatus.PresentTenseName;
                    }
                }

                // Notifications go out only for online permits (IsOnline 1). The issuer event
                // carries the recipients, the next status and all custom status names on the
                // NOTIFICATIONS_TOPIC_NAME topic.
                if (permitToWork.IsOnline == 1)
                {
                    if (permitToWork.Id.HasValue && !string.IsNullOrWhiteSpace(strAssignedUserIds))
                    {
                        var notificationObject = new Event(Events.NOTIFICATION_TO_ISSUER.ToString());
                        notificationObject.Add("PtwId", permitToWork.Id);
                        notificationObject.Add("OrganisationId", permitToWork.OrganisationId);
                        notificationObject.Add("CompanyId", permitToWork.CompanyId);
                        notificationObject.Add("StringIssuerIds", strAssignedUserIds);
                        notificationObject.Add("StringReceieveAllPtwUserIds", receiveNotificationsPtwUids);
                        notificationObject.Add("PermitToWorkUID", permitToWork.PermitToWorkUId);
                        notificationObject.Add("JobType", jobType);
                        notificationObject.Add("StatusChangeByUserDisplayName", createdByUserDisplayName);
                        notificationObject.Add("RequestedOnTime", requestedOnTime);
                        notificationObject.Add("SiteName", siteName);
                        notificationObject.Add("StartDate", startDate);
                        notificationObject.Add("WorkLocation", !string.IsNullOrWhiteSpace(permitToWork.WorkLocation) ? permitToWork.WorkLocation : string.Empty);
                        notificationObject.Add("AssignedUserDisplayName", !string.IsNullOrWhiteSpace(assignedPersonDisplayName) ? assignedPersonDisplayName : string.Empty);
                        notificationObject.Add("ModeOfNotifications", preferredCommunication != null ? JsonConvert.SerializeObject(preferredCommunication) : string.Empty);
                        notificationObject.Add("NextStatus", nextStatus);
                        notificationObject.Add("CustomStatusNames", JsonConvert.SerializeObject(currentPtwStatus));

                        LogInfo("Pushing Permit to Work to NSQ ");
                        LogInfo("NotificationObject: {@Object}", notificationObject);
                        NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

                        // When bot consent is enabled, a second event on the same topic asks the
                        // registered involved users for consent. It uses the collected
                        // userInvolvedIds and the TWI_WA_NUMBER setting.
                        if (preferences.EnableBotConsent)
                        {
                            var notificationModel = new Event(Events.ASK_USER_CONSENT.ToString());
                            notificationModel.Add("UserInvolvedIds", JsonConvert.SerializeObject(userInvolvedIds));
                            notificationModel.Add("TwiWhatsappNumber", ConfigurationManager.AppSettings["TWI_WA_NUMBER"].ToString());
                            notificationModel.Add("PtwId", permitToWork.Id.ToString());
                            notificationModel.Add("PtwUid", permitToWork.PermitToWorkUId);
                            notificationModel.Add("Date", startDate);
                            notificationModel.Add("JobType", jobType);
                            notificationModel.Add("Site", siteName);
                            notificationModel.Add("WorkLocation", !string.IsNullOrWhiteSpace(permitToWork.WorkLocation) ? permitToWork.WorkLocation : " ");

                            LogInfo("Pushing Consent message to NSQ ");
                            LogInfo("NotificationObject: {@Object}", notificationModel);
                            NsqHelper.AddToNSQ(notificationModel, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                        }
                    }
                }

                if (permitToWork.IsOnline == 1)
                {
                    // Send notification to Signatory users
                    if (preferences.EnableSignatureForOrganisation == true)
                    {
                        // Signatory users are notified separately when the organisation enables
                        // signatures, using the same details as the issuer notification.
                        SendNotificationToSignatureUserIds(permitToWork, createdByUserDisplayName, requestedOnTime, jobType, siteName, assignedPersonDisplayName, startDate, nextStatus, preferredCommunication, preferences, jobTypeIds, JsonConvert.SerializeObject(currentPtwStatus));
                    }
                }

                // AllowAttachments is cleared on every section before auditing. Because the
                // response data refers to this same object, the returned permit also loses the
                // flag.
                permitToWork.PermitToWorkChecks.ForEach(section =>
                {
                    section.AllowAttachments = null;
                });

                var ptwAuditLogData = new AuditLogPtwDTO
                {
                    PermitToWorkUid = permitToWork.PermitToWorkUId,
                    Site = siteName,
                    TypeOfPermit = jobType,
                    Sections = permitToWork.PermitToWorkChecks
                };

                // The audit entry records an insert with no previous state, holding the UID, site,
                // job types, sections and the numeric status.
                await LogAuditAsync((int)permitToWork.Id.Value, AuditLogEntityType.PermitToWork, AuditLogChangeType.INSERT, null, ptwAuditLogData, (int)permitToWork.PermitToWorkStatus);
            }
            catch (Exception ex)
            {
                // Only an uncommitted transaction is rolled back and turned into an Error
                // response. After commit, the exception is only logged.
                if (!committed)
                {
                    trans?.Rollback();
                    response.Message = "An unexpected error occurred.";
                    response.Status = ResponseStatus.Error;
                }
                _logger.Error(ex);
            }
            finally
            {
                // The connection opened at the start is closed on every path, including the early
                // validation returns.
                _conn.Close();
            }
            return response;
        }
    }
}

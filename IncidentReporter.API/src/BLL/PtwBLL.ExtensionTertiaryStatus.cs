/*
 * Records a tertiary status change on a permit to work and its extension details inside one MySQL
 * transaction, then queues a notification about it. InsertPtwExtensionTertiaryStatus loads the
 * organisation, its PTW preferences and the current permit, checks geofence coordinates, stamps
 * the request with the current user and UTC times, and resolves the status from a stored status
 * id. In the transaction it updates the permit status, writes extension details and an extension
 * row, optionally a geolocated activity row, and a history row whose comment it composes. A
 * zero-row update returns a version-conflict response. After commit it chooses recipients and, for
 * online permits, pushes an event to NSQ, while the finally block rolls back uncommitted work and
 * closes the shared connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.DAL;
using System.Net;
using Newtonsoft.Json;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.API.Helpers;
using MySql.Data.MySqlClient;
using System.Configuration;
using System.Data;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        /// <summary>
        /// Returns a BaseResponse: NotFound when the organisation or permit is missing, Fail for
        /// validation, status-id or conflict problems, Success with the request and history row
        /// after commit, and Error on any exception.
        /// </summary>
        public async Task<BaseResponse> InsertPtwExtensionTertiaryStatus(PTWTertiaryStatusUserDBO request, int orgId, int permitId)
        {
            // Starts as Fail, so every early return before the commit reports failure unless
            // replaced.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Held outside the try so the finally block can see the transaction and whether it was
            // committed; the flag stops a rollback after a successful commit.
            MySqlTransaction dbTransaction = null;
            var isTransactionComitted = false;
            try
            {
                OrganisationRepo orgRepo = new OrganisationRepo(this._conn);
                var orgData = await orgRepo.GetOrgById(orgId);
                if (orgData == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // Both the custom status names and, later, the communication mode come from this
                // preferences JSON; the null-conditional leaves customStatusNames null when the
                // preferences are null.
                var orgPreference = Newtonsoft.Json.JsonConvert.DeserializeObject<PtwPreferences>(orgData.PtwPreferencesJson);
                var customStatusNames = orgPreference?.PtwStatusNames;
                // Used after the commit to turn the UTC CreatedOn into organisation-local time for
                // the notification text.
                var timeZone = orgRepo.GetTimeZoneByOrgId(orgId);
                var permitToWorkDetailsPrevious = _repo.GetWorkPermitDetailsByPermitId(permitId, orgId);

                if (permitToWorkDetailsPrevious == null)
                {
                    response.Message = "Permit to work not found for the given permit to work id";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // A permit without a version counts as version 1, so the version written
                // afterwards becomes 2; a permit at version 5 moves to 6.
                int previousVersion = permitToWorkDetailsPrevious.PtwVersion ?? 1;

                var geoFenceEnabledSites = orgPreference.PTWGeofenceEnabledSites;
                // Comparing with true turns a null site list into false instead of a null bool.
                bool isRequestInGeofencedSiteId = geoFenceEnabledSites?.Contains(permitToWorkDetailsPrevious.SiteId.Value) == true;
                // Geofenced sites need both coordinates; this path returns Fail with a message and
                // sets no HTTP status code.
                if (isRequestInGeofencedSiteId && (request.Latitude == null || request.Longitude == null))
                {
                    response.Message = "Latitude and Longitude are required for this geofenced site.";
                    return response;
                }

                // The user and creation fields come from the server-side current user and clock,
                // replacing anything the client sent.
                request.UserId = this._currentUserDetails.CurentUserId;
                request.PtwId = permitId;
                request.CreatedBy = this._currentUserDetails.CurentUserId;
                request.CreatedOn = DateTime.UtcNow;
                // StatusUpdatedOn is only stamped for these three statuses; others keep the value
                // sent.
                if (request.Status == PTWTertiaryStatus.InProgress || request.Status == PTWTertiaryStatus.OnHold || request.Status == PTWTertiaryStatus.ForceClose)
                {
                    request.StatusUpdatedOn = DateTime.UtcNow;
                }

                // A given status id overrides request.Status with the stored status's id cast to
                // PTWTertiaryStatus; an id outside that enum ends the call with Fail, and a failed
                // lookup leaves request.Status as sent.
                if (request.PtwStatusId != null)
                {
                    var getPtwStatus = await this._repo.GetPtwStatusById((int)request.PtwStatusId);
                    if (getPtwStatus != null)
                    {
                        if (Enum.IsDefined(typeof(PTWTertiaryStatus), getPtwStatus.Id))
                        {
                            request.Status = (PTWTertiaryStatus)getPtwStatus.Id;
                        }
                        else
                        {
                            response.Message = $"Invalid PTW Status ID: {request.PtwStatusId.Value}";
                            return response;
                        }
                    }
                }

                if (customStatusNames != null && customStatusNames.Any())
                {
                    // The matching custom entry supplies a past-tense label that the history
                    // comment shows instead of the enum name.
                    var customStatusName = customStatusNames.FirstOrDefault(s => s.StatusId == request.PtwStatusId);
                    if (customStatusName != null)
                    {
                        request.PtwTertiaryStatus = customStatusName.PastTenseName;
                    }
                }

                // Opened only when needed; the finally block closes it in every path.
                if (this._conn.State != ConnectionState.Open)
                {
                    this._conn.Open();
                }

                // The status update, extension writes, activity row and history row all share this
                // transaction and commit together.
                dbTransaction = this._conn.BeginTransaction();
                var repo = new PtwRepo(this._conn);
                // Zero affected rows is reported as a version conflict; returning here leaves the
                // transaction uncommitted, so the finally block rolls it back.
                if (repo.UpdatePermitToWorkStatus(request, dbTransaction) == 0)
                {
                    response = CreatePtwVersionConflictResponse();
                    return response;
                }
                // Set after the status update and before the extension writes, which receive the
                // incremented version.
                request.PtwVersion = previousVersion + 1;

                //ADD/UPDATE Ptw Extension Details
                string extensionChecksJson = JsonConvert.SerializeObject(request.ExtensionChecks);
                if (!string.IsNullOrEmpty(extensionChecksJson))
                {
                    // The extension details need the same one-row-affected result; the Id returned
                    // by the insert links the activity row and decides whether a notification is
                    // sent.
                    if (repo.UpdatePermitToWorkExtensionDetails(request, dbTransaction) == 0)
                    {
                        response = CreatePtwVersionConflictResponse();
                        return response;
                    }
                    request.Id = repo.InsertPtwExtensionTertiaryStatus(request, extensionChecksJson, dbTransaction);
                }

                // A geolocated activity row, marked Extend, is written only when both coordinates
                // exist and the extension row was inserted.
                if (request.Latitude != null && request.Longitude != null && request.Id != null)
                {
                    PtwActivityStatusDBO ptwActivityStatusDBO = new PtwActivityStatusDBO
                    {
                        PtwId = permitId,
                        PtwExtensionId = request.Id,
                        PtwActivityStatus = WorkPermitStatus.Extend.ToString(),
                        Latitude = request.Latitude,
                        Longitude = request.Longitude,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = this._currentUserDetails.CurentUserId
                    };
                    ptwActivityStatusDBO.Id = repo.CreatePtwActivityStatus(ptwActivityStatusDBO, dbTransaction);
                }

                var dbo = new PermitToWorkHistoryDBO();
                // Overwritten at 176 by the PtwStatusId cast, so this value never reaches the
                // history row; a null Status leaves it null, and Enum.Parse would throw if Status has
                // no same-named WorkPermitStatus member, which aborts and rolls back the transaction.
                dbo.PtwStatus = request.Status == null ? (WorkPermitStatus?)null : (WorkPermitStatus)(Enum.Parse(typeof(WorkPermitStatus), request.Status.ToString()));
                dbo.EntityId = permitId;
                dbo.EntityType = PtwEntityType.MainPtw;
                dbo.CreatedBy = this._currentUserDetails.CurentUserId;
                dbo.ModifiedBy = this._currentUserDetails.CurentUserId;
                // For example, a Duration of 4 gives "4 hour(s)", which also goes into the
                // notification event.
                var durationText = request.Duration != null ? $"{request.Duration} hour(s)" : string.Empty;
                // Uses the custom past-tense name when present, otherwise the enum name, for
                // example "The status has changed to OnHold."; a null Status gives no sentence.
                var statusComment = request.Status != null ? $"The status has changed to {(string.IsNullOrWhiteSpace(request.PtwTertiaryStatus) ? request.Status.Value.ToString() : request.PtwTertiaryStatus)}." : string.Empty;
                var assigneeName = string.Empty;
                var assigneeRoleName = string.Empty;
                // Built from the connection string rather than the open transactional connection.
                var permitUsersRepo = new UsersRepo(this._connectionString);
                // Only the first non-null assignee counts, in the order issuer, approver,
                // reviewer, with role ids 2, 3 and 4 giving that role's display name from the
                // preferences.
                if (request.IssuerAssignedTo != null)
                {
                    assigneeRoleName = orgPreference.PtwRoleNames.FirstOrDefault(r => r.RoleId == 2)?.DisplayName ?? string.Empty;
                    assigneeName = permitUsersRepo.GetUserDisplayName(request.IssuerAssignedTo);
                }
                else if (request.ApproverAssignedTo != null)
                {
                    assigneeRoleName = orgPreference.PtwRoleNames.FirstOrDefault(r => r.RoleId == 3)?.DisplayName ?? string.Empty;
                    assigneeName = permitUsersRepo.GetUserDisplayName(request.ApproverAssignedTo);
                }
                else if (request.ReviewerAssignedTo != null)
                {
                    assigneeRoleName = orgPreference.PtwRoleNames.FirstOrDefault(r => r.RoleId == 4)?.DisplayName ?? string.Empty;
                    assigneeName = permitUsersRepo.GetUserDisplayName(request.ReviewerAssignedTo);
                }

                // With an assignee and a Duration of 4 the comment reads "The status has changed
                // to X.\nAssigned <role>: <name>\nDuration: 4 hour(s).".
                if (!string.IsNullOrEmpty(assigneeName))
                {
                    statusComment += $"\nAssigned {assigneeRoleName}: {assigneeName}";
                }

                var durationSentence = request.Duration != null ? $"\nDuration: {durationText}." : string.Empty;
                dbo.Comments = statusComment + durationSentence;
                dbo.CommentedBy = this._currentUserDetails.CurentUserId;
                // The history status is the raw status id cast to WorkPermitStatus, or null when
                // no id was sent.
                dbo.PtwStatus = request.PtwStatusId == null ? (WorkPermitStatus?)null : (WorkPermitStatus)request.PtwStatusId;
                dbo.Id = repo.CreateWorkPermitHistory(dbo, dbTransaction);
                // Everything after this runs on committed data; an exception later still sets
                // Error in the catch, but the flag keeps the finally block from rolling back.
                dbTransaction.Commit();
                isTransactionComitted = true;
                response.Status = ResponseStatus.Success;
                // An anonymous object carrying the updated request and the history row with its
                // new Id.
                response.Data = new { request, dbo };
                #region NSQ Call to send notification for the permit to assigned users
                var assignedUsersBySite = new Tuple<List<int>, List<int>, List<int>>(new List<int>(), new List<int>(), new List<int>()); // issuers, approvers, reviewers
                var assignedUsersByCompany = new Tuple<List<int>, List<int>, List<int>>(new List<int>(), new List<int>(), new List<int>());

                var usersToNotify = new List<int>();
                var nextStatus = string.Empty;

                // An explicit assignee is notified alone, and nextStatus names the pending stamp
                // for that role.
                if (request.IssuerAssignedTo != null)
                {
                    usersToNotify.Add(request.IssuerAssignedTo.Value);
                    nextStatus = WorkPermitStatus.IssuerStampPending.ToString();
                }
                else if (request.ApproverAssignedTo != null)
                {
                    usersToNotify.Add(request.ApproverAssignedTo.Value);
                    nextStatus = WorkPermitStatus.ApproverStampPending.ToString();
                }
                else if (request.ReviewerAssignedTo != null)
                {
                    usersToNotify.Add(request.ReviewerAssignedTo.Value);
                    nextStatus = WorkPermitStatus.ReviewPending.ToString();
                }
                else
                {
                    // Find users at the site level
                    if (request.CompanyId != null)
                    {
                        // Fills both tuples by ref; without a CompanyId they stay empty, so nobody
                        // is added and nextStatus stays empty.
                        _repo.GetUserExistsInSiteAndCompany(permitToWorkDetailsPrevious.SiteId.Value, request.CompanyId.Value, orgId, ref assignedUsersBySite, ref assignedUsersByCompany);
                    }
                    // The first role with site users wins, and its company users replace the site
                    // users when that list is non-empty; for example site issuers [5, 6] and
                    // company issuers [6] notify [6] with IssuerStampPending.
                    if (assignedUsersBySite.Item1.Count() > 0)
                    {
                        usersToNotify.AddRange(assignedUsersByCompany.Item1.Count() > 0 ? assignedUsersByCompany.Item1 : assignedUsersBySite.Item1);
                        nextStatus = WorkPermitStatus.IssuerStampPending.ToString();
                    }
                    else
                    if (assignedUsersBySite.Item2.Count() > 0)
                    {
                        usersToNotify.AddRange(assignedUsersByCompany.Item2.Count() > 0 ? assignedUsersByCompany.Item2 : assignedUsersBySite.Item2);
                        nextStatus = WorkPermitStatus.ApproverStampPending.ToString();
                    }
                    else if (assignedUsersBySite.Item3.Count() > 0)
                    {
                        usersToNotify.AddRange(assignedUsersByCompany.Item3.Count() > 0 ? assignedUsersByCompany.Item3 : assignedUsersBySite.Item3);
                        nextStatus = WorkPermitStatus.ReviewPending.ToString();
                    }
                }

                var usersToNotifyReceiveAfterAssigned = new List<int>();
                var usersToNotifyReceiveAfterAssignedJson = string.Empty;
                // Organisation-level recipients, sent as a separate JSON list from the assigned
                // users.
                var usersFromOrgOrSite = new UsersRepo(this._conn).GetUsersForPTWNotifications(orgId);
                if (usersFromOrgOrSite != null && usersFromOrgOrSite.Any())
                {
                    usersToNotifyReceiveAfterAssigned.AddRange(usersFromOrgOrSite);
                }
                if (usersToNotify != null && usersToNotify.Any())
                {
                    // Keeps only recipients returned as linked to the permit's site, mapped to
                    // their user ids.
                    usersToNotify = this._repo.GetUsersRelatedToSiteId(permitToWorkDetailsPrevious.SiteId.Value, usersToNotify).Select(siteUser => siteUser.UserId.Value).ToList();
                }

                var userIds = JsonConvert.SerializeObject(usersToNotify);
                usersToNotifyReceiveAfterAssignedJson = JsonConvert.SerializeObject(usersToNotifyReceiveAfterAssigned);

                //Mode of notification
                PreferredCommunication modeOfCommunication = JsonConvert.DeserializeObject<PtwPreferences>(orgData.PtwPreferencesJson).PreferredCommunication;

                var jobTypeNamesList = this._repo.GetJobTypeNamesByPtwId(permitId);
                var jobTypeNames = string.Join(", ", jobTypeNamesList);
                var createdByUser = new UsersRepo(this._conn).GetUserById(request.CreatedBy.Value);
                // Display name first, then first and last name if either is non-blank, otherwise
                // "A User".
                var changedByDisplayName = !string.IsNullOrWhiteSpace(createdByUser.DisplayName) ? createdByUser.DisplayName : (!(string.IsNullOrWhiteSpace(createdByUser.FirstName) && string.IsNullOrWhiteSpace(createdByUser.LastName)) ? createdByUser.FirstName + " " + createdByUser.LastName : "A User");
                var siteName = new IncidentsRepo(this._conn).GetSiteNameBySiteId(permitToWorkDetailsPrevious.SiteId.Value);
                var currentTime = DateTime.UtcNow;
                // The converted local time is only used for the notification text; the history row
                // was written with the UTC value before this.
                request.CreatedOn = TimeConverter.LocalTime(request.CreatedOn.Value, timeZone);
                var changeAt = request.CreatedOn?.ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
                // A permit start at or after the current UTC time is shown as is; an earlier one
                // is shown as today's date at midnight, both in the configured format.
                var startDate = permitToWorkDetailsPrevious.PermitToWorkStartDate >= currentTime
                    ? permitToWorkDetailsPrevious.PermitToWorkStartDate?.ToString(ConfigurationManager.AppSettings["PTW_START_DATE_FORMAT"])
                    : new DateTime(currentTime.Year, currentTime.Month, currentTime.Day).ToString(ConfigurationManager.AppSettings["PTW_START_DATE_FORMAT"]);

                // Sent only for online permits whose extension row was inserted.
                if (permitToWorkDetailsPrevious.IsOnline == 1 && request.Id != null && !string.IsNullOrWhiteSpace(userIds))
                {
                    var notificationObject = new Event(Models.Events.NOTIFICATION_TO_ISSUER_FOR_EXTENDED_PTW.ToString());
                    notificationObject.Add("PtwId", permitId);
                    notificationObject.Add("PermitToWorkUID", permitToWorkDetailsPrevious.PermitToWorkUId);
                    notificationObject.Add("DurationInHours", durationText);
                    notificationObject.Add("StringUserIds", userIds);
                    notificationObject.Add("StringReceiveAllPtwUserIds", usersToNotifyReceiveAfterAssignedJson);
                    notificationObject.Add("StatusChangeByUserDisplayName", changedByDisplayName);
                    notificationObject.Add("StartDate", startDate);
                    notificationObject.Add("StatusChangedTime", changeAt);
                    notificationObject.Add("JobType", jobTypeNames);
                    notificationObject.Add("SiteName", siteName);
                    notificationObject.Add("OrganisationId", orgId);
                    notificationObject.Add("WorkLocation", !string.IsNullOrWhiteSpace(permitToWorkDetailsPrevious.WorkLocation) ? permitToWorkDetailsPrevious.WorkLocation : string.Empty);
                    notificationObject.Add("AssignedUserDisplayName", !string.IsNullOrWhiteSpace(assigneeName) ? assigneeName : string.Empty);
                    notificationObject.Add("NextStatus", nextStatus);
                    notificationObject.Add("CustomStatusNames", JsonConvert.SerializeObject(customStatusNames));
                    notificationObject.Add("ModeOfNotifications", modeOfCommunication != null ? JsonConvert.SerializeObject(modeOfCommunication) : string.Empty);
                    this.LogInfo("Pushing Permit to Work to NSQ ", null, "InsertPtwExtensionTertiaryStatus");
                    this.LogInfo("NotificationObject: {@Object}", notificationObject, "InsertPtwExtensionTertiaryStatus");
                    // The topic name comes from application settings, and the whole event object
                    // is queued.
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, null);
                }
                #endregion
                #region FreeMemory
                orgData = null;
                orgPreference = null;
                customStatusNames = null;
                timeZone = null;
                permitToWorkDetailsPrevious = null;
                #endregion
            }
            catch (Exception ex)
            {
                // The caller gets only a generic message; the exception itself goes to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, null, "InsertPtwExtensionTertiaryStatus");
            }
            finally
            {
                // Rolls back only when no commit happened; a rollback failure is logged and not
                // rethrown, and the transaction is disposed either way.
                if (dbTransaction != null)
                {
                    if (!isTransactionComitted)
                    {
                        try
                        {
                            dbTransaction.Rollback();
                        }
                        catch (Exception exRoll)
                        {
                            this.LogError(exRoll, null, "InsertPtwExtensionTertiaryStatus");
                        }
                    }
                    dbTransaction.Dispose();
                }
                // Closes the connection on every exit, including when it was already open before
                // this call.
                if (this._conn.State != ConnectionState.Closed)
                {
                    this._conn.Close();
                }
            }
            return response;
        }
    }
}

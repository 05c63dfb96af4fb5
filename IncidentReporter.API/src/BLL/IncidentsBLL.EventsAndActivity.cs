/*
 * Handles the activity, notification and lookup side of incidents. CreateIncidentHistory turns one
 * incident update into a list of activity entries (assignment, escalation, acceptance, resolution,
 * comment) and hands each to InsertIncidentActivity. InsertIncidentActivity serialises the entry's
 * details to JSON and stores it through NotificationsRepo. The Add…EventToQueue methods build a
 * named Event with ID fields and push it to an NSQ topic read from app settings. Other members
 * load incidents in the organisation's time zone, list open incidents, link sites to users, and
 * draw site QR codes that are saved to disk and uploaded to S3. BaseResponse methods turn any
 * exception into Error with a generic message.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using QRCoder;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        #region METHODS

        public BaseResponse CreateIncidentHistory(List<int> usersToAdd, IncidentDBO existingincidentData, IncidentStatus? incidentStatus, int orgId, int incidentId, int userId, string comments)
        {
            // Status stays Fail until every activity has been inserted. Any exception from the
            // name lookups or from InsertIncidentActivity, including its unsupported-character
            // check, is returned as Error.
            var result = new BaseResponse(ResponseStatus.Fail);

            try
            {
                string incidentUid = existingincidentData.IncidentUid;
                string userName = new UsersRepo(_connectionString).GetUserNameById(userId);
                // The user lookup runs only when there are users to assign. The empty list is
                // never read, because the assignment block below is guarded by the same check.
                List<string> userNames = usersToAdd.Any() ? new UsersRepo(_connectionString).GetUserNameByIds(usersToAdd) : new List<string>();
                var organisationName = new OrganisationRepo(_connectionString).GetOrganisationName(orgId);
                List<KeyValuePair<ActivityType, object>> activities = new List<KeyValuePair<ActivityType, object>>();
                bool IsMultipleActivity = false;

                if (usersToAdd.Any())
                {
                    // Assigned user names are joined into one string, so names "A" and "B" are
                    // stored as "A, B".
                    var userDetails = new { userName = userName, incidentUid = incidentUid, organisationName = organisationName, assignedToUserName = string.Join(", ", userNames) };
                    activities.Add(new KeyValuePair<ActivityType, object>(ActivityType.INCIDENT_ASSIGNMENT, userDetails));
                }

                // Escalation is recorded only when the status moves into Overdue. An update that
                // leaves an already Overdue incident Overdue adds nothing. When incidentStatus is
                // null, this check and the next two are all false.
                if (incidentStatus == IncidentStatus.Overdue && existingincidentData.IncidentStatus != IncidentStatus.Overdue)
                {
                    var userDetails = new { userName = userName, incidentUid = incidentUid, organisationName = organisationName };
                    activities.Add(new KeyValuePair<ActivityType, object>(ActivityType.IncidentEscalate, userDetails));
                }

                // As with escalation, acceptance is recorded only on a transition into Assigned
                // from some other status.
                if (incidentStatus == IncidentStatus.Assigned && existingincidentData.IncidentStatus != IncidentStatus.Assigned)
                {
                    var userDetails = new { userName = userName, incidentUid = incidentUid, organisationName = organisationName };
                    activities.Add(new KeyValuePair<ActivityType, object>(ActivityType.IncidentAccepted, userDetails));
                }

                if (incidentStatus == IncidentStatus.Resolved && existingincidentData.IncidentStatus != IncidentStatus.Resolved)
                {
                    var userDetails = new { userName = userName, incidentUid = incidentUid, organisationName = organisationName };
                    activities.Add(new KeyValuePair<ActivityType, object>(ActivityType.INCIDENT_RESOLVE, userDetails));
                }

                // Null, empty or whitespace-only comments produce no comment activity.
                if (!string.IsNullOrWhiteSpace(comments))
                {
                    var userDetails = new { userName = userName, incidentUid = incidentUid, organisationName = organisationName, incidentComments = comments };
                    activities.Add(new KeyValuePair<ActivityType, object>(ActivityType.INCIDENT_COMMENT, userDetails));
                }

                // This flag becomes InsertIncidentActivity's addDelay. It gives the entries of a
                // single update distinct CreatedOn offsets only when the update produces more than
                // one activity.
                if (activities.Count > 1)
                {
                    IsMultipleActivity = true;
                }

                foreach (var activity in activities)
                {
                    ActivityType activityType = activity.Key;
                    object userDetails = activity.Value;
                    // Entries are inserted in list order: assignment, escalation, acceptance,
                    // resolution, then comment. CreatedOn is set per type inside
                    // InsertIncidentActivity.
                    InsertIncidentActivity(Convert.ToInt64(incidentId), orgId, activityType, userId, userDetails, IsMultipleActivity);
                };

                result.Status = ResponseStatus.Success;
            }
            catch (Exception e)
            {
                LogError(e);
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }

            return result;
        }

        public BaseResponse GetIncidentMetadata(string orgUid, string incidentUid)
        {
            // If no incident matches the organisation and incident UIDs, the response stays Fail
            // with no Data and no message.
            var result = new BaseResponse(ResponseStatus.Fail);
            try
            {
                IncidentDBO incidentData = _repo.GetIncidentsByOrgUidAndIncidentUid(orgUid, incidentUid);

                if (incidentData != null)
                {
                    result.Data = new BaseResponseData
                    {
                        Incident = incidentData
                    };
                    result.Status = ResponseStatus.Success;
                }
            }
            catch (Exception e)
            {
                LogError(e);
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }

            return result;
        }

        public void AddNewIncidentEventToQueue(long incidentId, int? attachmentCount)
        {
            // The event is named NEW_INCIDENT and carries IncidentID and AttachmentCount;
            // AttachmentCount may be null. The organisation ID comes from the current user, not
            // from the incident.
            var notificationObject = new DAL.Models.Event(Events.NEW_INCIDENT.ToString());
            notificationObject.Add("IncidentID", incidentId);
            notificationObject.Add("AttachmentCount", attachmentCount);
            LogInfo("Pushing New Incident Notification object to NSQ ");
            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, _currentUserDetails.OrgId);
        }

        public void AddIncidentMediaEventToQueue(long incidentId)
        {
            // Carries only IncidentID and goes to the same notifications topic as the other
            // incident events.
            var notificationObject = new DAL.Models.Event(Events.INCIDENT_MEDIA_REPORT.ToString());
            notificationObject.Add("IncidentID", incidentId);
            LogInfo("Pushing Incident Media Report Notification object to NSQ ");
            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, _currentUserDetails.OrgId);
        }

        public void AddNewIncidentResolutionEventToQueue(int userId, int incidentId)
        {
            // Carries both the user ID and the incident ID, which is passed as an int here rather
            // than a long.
            var notificationObject = new DAL.Models.Event(Events.INCIDENT_RESOLUTION.ToString());
            notificationObject.Add("UserID", userId);
            notificationObject.Add("IncidentID", incidentId);
            LogInfo("Pushing Incident Resolution Notification object to NSQ ");
            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, _currentUserDetails.OrgId);
        }

        public IncidentDBO GetConvertedTimeZone(IncidentDBO incident)
        {
            // Mutates the incident passed in and returns that same object. A null incident is
            // returned at once, before any time-zone or repository lookup.
            OrganisationRepo _organisationRepo = new OrganisationRepo(_conn);
            if (incident is null)
            {
                return incident;
            }

            // OrganisationId, CreatedOn and ModifiedOn are read with .Value, so each must be set
            // or Nullable throws InvalidOperationException. ResolvedOn is optional and converted
            // only when present.
            var timeZone = _organisationRepo.GetTimeZoneByOrgId(incident.OrganisationId.Value);

            incident.CreatedOn = TimeConverter.LocalTime(incident.CreatedOn.Value, timeZone);
            incident.ModifiedOn = TimeConverter.LocalTime(incident.ModifiedOn.Value, timeZone);
            if (incident.ResolvedOn.HasValue)
            {
                incident.ResolvedOn = TimeConverter.LocalTime(incident.ResolvedOn.Value, timeZone);
            }
            // Checklists and history are looked up by the incident Id cast to int.
            List<CheckListDetails> checkLists = _repo.GetCheckListsByIncidentId((int)incident.Id);
            List<IncidentHistoryDBO> currentIncidentHistory = _repo.GetIncidentHistory((int)incident.Id);

            // CheckListData is replaced only when checklists exist. Otherwise the incident keeps
            // whatever value it already had.
            if (checkLists != null && checkLists.Any())
            {
                incident.CheckListData = checkLists;
            }

            if (currentIncidentHistory != null && currentIncidentHistory.Any())
            {
                // All history attachments for the incident are fetched once, then split by
                // EntityId matching each history entry's Id. With attachments on entries 7, 7 and
                // 9, entry 7 gets two, entry 9 gets one and entry 8 gets an empty list. If the
                // incident has no attachments at all, every entry gets null.
                List<IncidentHistoryAttachmentDBO> currentIncidentHistoryAttachments = _repo.GetIncidentHistroyAttachments((int)incident.Id);
                foreach (IncidentHistoryDBO incidentHistory in currentIncidentHistory)
                {
                    incidentHistory.Attachments = currentIncidentHistoryAttachments != null && currentIncidentHistoryAttachments.Any() ? currentIncidentHistoryAttachments.Where(x => x.EntityId == incidentHistory.Id).ToList() : null;
                    if (incidentHistory.Created.HasValue)
                    {
                        incidentHistory.Created = TimeConverter.LocalTime(incidentHistory.Created.Value, timeZone);
                    }

                    if (incidentHistory.Modified.HasValue)
                    {
                        incidentHistory.Modified = TimeConverter.LocalTime(incidentHistory.Modified.Value, timeZone);
                    }
                }
                incident.IncidentHistory = currentIncidentHistory;
            }

            return incident;
        }

        public async void SendNewIncidentStatusUpdateEmail(int incidentId)
        {
            // Passes the incident ID straight to SendStatusUpdateNotification.
            SendStatusUpdateNotification(incidentId);
        }

        public void AddDuplicateIncidentEventToQueue(long incidentId, int orgId)
        {
            // Uses the same NEW_INCIDENT event name as AddNewIncidentEventToQueue but goes to the
            // duplicate-detection topic. It takes the organisation from the orgId argument and
            // carries no attachment count.
            var notificationObject = new DAL.Models.Event(Events.NEW_INCIDENT.ToString());
            notificationObject.Add("IncidentID", incidentId);
            LogInfo("Pushing New Incident Notification object to NSQ ");
            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["DUPLICATE_DETECTION_TOPIC_NAME"], true, orgId);
        }

        public void AddNewIncidentWhatsapptoAppusersEventToQueue(long incidentId)
        {
            var notificationObject = new DAL.Models.Event(Events.NEW_INCIDENT_WHATSAPP.ToString());
            // The incident ID is stored under the key IncidentIDWhatsappToAppUsers rather than
            // IncidentID.
            notificationObject.Add("IncidentIDWhatsappToAppUsers", incidentId);
            LogInfo("Pushing New Incident Notification object to NSQ ");
            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, _currentUserDetails.OrgId);
        }

        public BaseResponse RemoveSimilarIncidents(int similarIncidentId)
        {
            var result = new BaseResponse(ResponseStatus.Fail);
            try
            {
                int loggedInUserId = _currentUserDetails.ResourceId;
                // Success requires the repository to report a count above zero. A count of zero,
                // such as for an unknown ID, leaves the response as Fail.
                if (_repo.UpdateDuplicateIncidentStatus(loggedInUserId, similarIncidentId) > 0)
                {      
                      result.Status = ResponseStatus.Success;
                }
            }
            catch (Exception e)
            {
                LogError(e);
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }
            return result;
        }

       public void InsertIncidentActivity(long? incidentId, int orgId, ActivityType activity, int userId, object userDetails, bool addDelay = false)
        {
            // CreatedOn is set below only for creation entries or delayed entries. In every other
            // case this method leaves it unset.
            ActivityDBO activityData = new ActivityDBO()
            {
                OrganisationId = orgId,
                IncidentId = incidentId,
                CreatedBy = userId,
                ActivityType = activity,
            };

            if (activityData.ActivityType == ActivityType.INCIDENT_CREATION)
            {
                // A creation entry reuses the incident's own CreatedOn, so incidentId must be
                // non-null and the incident must exist. Otherwise .Value or the property access
                // throws.
                IncidentDBO incident = _repo.GetIncidentById((int)incidentId.Value);
                activityData.CreatedOn = incident.CreatedOn;
            }

            // The delayed offsets rank the entries of one update by time: assignment at now+3s,
            // resolution at now+5s, acceptance at now+10s, escalation at now+15s. For example,
            // assignment plus resolution plus comment stores the assignment 3s ahead and the
            // resolution 5s ahead, and leaves the comment's CreatedOn unset here.
            if (addDelay && activityData.ActivityType == ActivityType.IncidentEscalate)
            {
                activityData.CreatedOn = DateTime.UtcNow.AddSeconds(15);
            }

            if (addDelay && activityData.ActivityType == ActivityType.IncidentAccepted)
            {
                activityData.CreatedOn = DateTime.UtcNow.AddSeconds(10);
            }

            if (addDelay && activityData.ActivityType == ActivityType.INCIDENT_RESOLVE)
            {
                activityData.CreatedOn = DateTime.UtcNow.AddSeconds(5);
            }

            if (addDelay && activityData.ActivityType == ActivityType.INCIDENT_ASSIGNMENT)
            {
                activityData.CreatedOn = DateTime.UtcNow.AddSeconds(3);
            }

            // The anonymous object's property names become the JSON keys, for example
            // {"userName":"…","incidentUid":"…","organisationName":"…"}.
            activityData.Data = JsonConvert.SerializeObject(userDetails);

            // The check runs on the serialised JSON, so it covers every field including comments.
            // Throwing here means nothing is inserted for this entry.
            if (ContainsEmoji(activityData.Data))
            {
                LogInfo(string.Format("Unsupported characters in activity data.: {0}", activityData));
                throw new InvalidOperationException("Unsupported characters are not allowed in the activity data.");
            }

            LogInfo(string.Format("Inserting activity with data: {0}", activityData));
            NotificationsRepo _notificationsRepo = new NotificationsRepo(_connectionString);
            _notificationsRepo.InsertActivity(activityData);
        }

        public BaseResponse GetOpenIncidents(int orgId, int userId)
        {
            // Starts as Success, unlike the other lookups. When the organisation has no incident
            // statuses, it returns Success with only a message and no Data.
            var result = new BaseResponse(ResponseStatus.Success);
            try
            {
                List<IncidentDBO> incidentList = null;

                if (!_repo.GetIncidentStatusesByOrgId(orgId).Any())
                {
                    result.Message = "No Incident Statuses found for the requested organisation.";
                    return result;
                }

                // A positive userId narrows the list to that user. A userId of zero or less
                // returns every open incident for the organisation.
                if (userId > 0)
                {
                    incidentList = _repo.GetOpenIncidents(userId, orgId);
                }
                else
                {
                    incidentList = _repo.GetOpenIncidentsForOrgId(orgId);
                }

                // If the repository returns null, the response remains Success but has no Data.
                if (incidentList != null)
                {
                    result.Data = new BaseResponseData
                    {
                        Incidents = incidentList
                    };
                    result.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }

            return result;
        }

        public BaseResponse GetIncidentsInfo(string searchTerm)
        {
            var result = new BaseResponse(ResponseStatus.Success);
            // The search is always limited to the current user's organisation. The caller cannot
            // pass an organisation ID.
            int orgId = _currentUserDetails.OrgId;

            try
            {
                List<IncidentDBO> incidentList = null;

                incidentList = _repo.GetIncidentsInfo(orgId, searchTerm);

                if (incidentList != null)
                {
                    result.Data = new BaseResponseData
                    {
                        Incidents = incidentList
                    };
                    result.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }

            return result;
        }

        public BaseResponse GetIncidentsAfterEscalation(int orgId)
        {
            var result = new BaseResponse(ResponseStatus.Success);
            try
            {
                List<IncidentDBO> incidentList = new List<IncidentDBO>();

                // The empty list created above is replaced by the repository result, which is put
                // into Data even if it is null.
                incidentList = _repo.GetOpenIncidentsAfterEscalation(orgId);

                result.Data = new BaseResponseData
                {
                    Incidents = incidentList
                };
            }
            catch (Exception ex)
            {
                LogError(ex);
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }

            return result;
        }

        public string GenerateSiteQrCodeImage(int incidentLocationId, int orgId)
        {
            // Produces the plain site link with no extra query parameters.
            return GenerateSiteQrCodeImage(incidentLocationId, orgId, null);
        }

        public string GenerateSiteQrCodeImageWithAction(int incidentLocationId, int orgId, string action, int categoryId)
        {
            // The action is URL-escaped before being added. Action "report issue" with categoryId
            // 4 appends "&action=report%20issue&categoryId=4".
            return GenerateSiteQrCodeImage(incidentLocationId, orgId, string.Format("&action={0}&categoryId={1}", Uri.EscapeDataString(action), categoryId));
        }

        private string GenerateSiteQrCodeImage(int incidentLocationId, int orgId, string additionalQueryParams)
        {
            // Blocks on the asynchronous organisation lookup. The subdomain falls back to "portal"
            // when the organisation or its SubDomain is null.
            var organisation = new OrganisationRepo(_conn).GetOrgById(orgId).GetAwaiter().GetResult();
            var subDomain = organisation?.SubDomain ?? "portal";
            // The app setting is a format string whose {0} placeholder receives the subdomain.
            string baseLinkForSubDomain = string.Format(ConfigurationManager.AppSettings["TELMEVO_BASE_LINK_DOMAIN"], subDomain);

            // Check if geo-fence based attendance validation is disabled for the org
            bool disableGeoFence = IsGeofenceValidationDisabled(orgId);

            System.Text.StringBuilder linkToQRCode = new System.Text.StringBuilder(baseLinkForSubDomain);
            // A bool formats as True or False. orgId 3 and site 12 without geo-fencing give
            // "/#/sites/view/3/12?dlType=site&disableGeofenceValidationForSite=False". Extra
            // parameters start with "&", so they join this query string.
            linkToQRCode.Append(string.Format("/#/sites/view/{0}/{1}", orgId, incidentLocationId) + string.Format("?dlType=site&disableGeofenceValidationForSite={0}", disableGeoFence));

            // Append additional query parameters if provided
            if (!string.IsNullOrEmpty(additionalQueryParams))
            {
                linkToQRCode.Append(additionalQueryParams);
            }
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            // ECC level Q lets the code still be read with roughly a quarter of it damaged.
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(linkToQRCode.ToString(), QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);
            // Each QR module is drawn 20 pixels wide.
            Bitmap fileToWrite = qrCode.GetGraphic(20);
            // The GUID makes every call write a new file, such as QrCode_12_<guid>.png, so earlier
            // images are never overwritten.
            string siteQRcode = string.Format("QrCode_{0}_{1}.png", incidentLocationId, Guid.NewGuid());

            string filePath = Path.Combine(ConfigurationManager.AppSettings["INCIDENTS_LOCATION_QR_CODE_FOLDER"], siteQRcode);
            // The relative path is mapped under the application root through "~". This needs
            // HttpContext.Current, so the method works only while an HTTP request is being
            // handled.
            string fullFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", filePath));
            // Creates the QR folder on disk if it does not yet exist.
            Directory.CreateDirectory(Path.GetDirectoryName(fullFilePath));
            fileToWrite.Save(fullFilePath, System.Drawing.Imaging.ImageFormat.Png);

            // The same relative path is used as the S3 key. The returned value is that relative
            // path, not the local disk path.
            AttachmentsHelper.UploadFileToS3(fullFilePath, filePath);

            return filePath;
        }

        #endregion METHODS


        public void AddSiteToCurrentUser(int siteId, int userId)
        {
            UsersRepo _userRepo = new UsersRepo(_connectionString);
            // The link is inserted only if none exists yet, so repeated calls for the same site
            // and user add no duplicate rows.
            var incidentSite = _userRepo.GetIncidentSiteByUserIdAndLocationId(userId, siteId);
            if (incidentSite == null)
            {
                _userRepo.InsertIncidentSites(siteId, userId);
            }
        }

        public void AddSiteToAllUsers(int orgId, int locationId)
        {
            UsersRepo _userRepo = new UsersRepo(_connectionString);
            // Each user ID in the organisation is checked one at a time. Users already linked to
            // the location are skipped and the rest are given a new link.
            var userIdsList = _userRepo.GetUsersIdByOrganisationId(orgId);
            foreach (var id in userIdsList)
            {
                var incidentSite = _userRepo.GetIncidentSiteByUserIdAndLocationId(id, locationId);
                if (incidentSite == null)
                {
                    _userRepo.InsertIncidentSites(locationId, id);
                }
            }
        }
    }
}

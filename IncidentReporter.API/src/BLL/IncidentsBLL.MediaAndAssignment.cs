/*
 * Handles incident deletion, media upload, status resolution, checklist validation,
 * assigned-incident listing, field staff lookup, reassignment and history for the caller in
 * _currentUserDetails, whose OrgId, CurentUserId and ResourceId stand in for most incident and
 * organisation ids. Each public method builds a BaseResponse, catches any exception, logs it
 * through LogError and returns Error with a generic message. Data access goes through the shared
 * _repo, plus extra repositories built from _connectionString. ResolveStatus and
 * UpdateIncidentAssignedTo open _conn and run their writes under a MySqlTransaction, which is
 * committed at the end or rolled back on an exception. UploadMedia and UpdateIncidentAssignedTo
 * push notification events to NSQ, using topic names read from app settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System.Web;
using System.Configuration;
using NLog;
using Event = IncidentReporter.DAL.Models.Event;
using AuditLogHelper = IncidentReporter.API.Models.AuditLogHelper;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// DeleteIncident
        /// </summary>
        /// <param name="incidentId"></param>
        /// <returns></returns>
        public BaseResponse DeleteIncident(int incidentId)
        {
            // Stays Fail when no incident row is deleted, for example when the id does not belong
            // to the caller's organisation.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The delete is scoped to the caller's OrgId, and activities are removed only
                // after at least one incident row was deleted. The two repository calls run
                // separately, with no transaction opened in this method.
                if (_repo.DeleteIncident(incidentId, _currentUserDetails.OrgId) > 0)
                {
                    _repo.DeleteIncidentActivites(incidentId);
                    response.Status = ResponseStatus.Success;
                }

                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(DeleteIncident));
            }

            return response;
        }

        /// <summary>
        /// UploadMedia
        /// </summary>
        /// <param name="incidentId"></param>
        /// <returns></returns>
        public BaseResponse UploadMedia(int incidentId)
        {
            // Becomes Success only after at least one attachment row is inserted. A request with
            // zero files still creates a history row, with null comments, and returns Fail with no
            // message.
            var bResponse = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var attachments = new List<Attachment>();
                Attachment attachment = null;
                // Files come from HttpContext.Current.Request, so this method only works while an
                // ASP.NET request is being handled.
                _logger.Debug($"Attachment count : {HttpContext.Current.Request.Files.Count};");

                // Every file is converted and validated before any file is saved, so a single
                // invalid file rejects the whole request and nothing is written to disk.
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    _logger.Debug($"Validating attachment : {HttpContext.Current.Request.Files[i].FileName};");
                    attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);
                    // A null AttachmentType counts as invalid, because later steps call
                    // AttachmentType.Value to build the folder key and the stored Type string.
                    if (attachment == null || attachment.AttachmentType == null)
                    {
                        _logger.Error($"Invalid attachment format: {HttpContext.Current.Request.Files[i].FileName}");
                        bResponse.Message = "Upload request contains invalid attachment.";
                        return bResponse;
                    }

                    attachments.Add(attachment);
                }

                // The organisation is taken from the incident rather than from the caller, so the
                // storage folder follows the incident's owner.
                var orgId = _repo.GetIncidentOrgId(incidentId);
                for (var i = 0; i < attachments.Count; i++)
                {
                    // SaveAttachment returns the relative path, which is written back onto the
                    // attachment and later stored as the row's MediaUrl.
                    attachments[i].RelativePath = AttachmentsHelper.SaveAttachment(attachments[i], GetAttachmentFolder(attachments[i].AttachmentType.Value, orgId));
                }
                var incidentHistory = new IncidentHistoryDBO
                {
                    IncidentId = incidentId,
                    CreatedBy = Convert.ToString(_currentUserDetails.CurentUserId),
                    ModifiedBy = Convert.ToString(_currentUserDetails.CurentUserId),
                };
                if (attachments.Count > 0)
                {
                    // Appending to a null string yields just the text; for example, 1 file gives
                    // "Uploaded 1 Attachment." and 3 files give "Uploaded 3 Attachments."
                    incidentHistory.IncidentUpdateComments += string.Format($"Uploaded {attachments.Count} Attachment{(attachments.Count == 1 ? "" : "s")}.");
                }
                incidentHistory.Id = _repo.CreateIncidentHistory(incidentHistory);
                var incidentAttachments = new List<IncidentAttachmentDBO>();
                IncidentAttachmentDBO incidentattachment = null;

                for (var i = 0; i < attachments.Count; i++)
                {
                    // Rows are inserted one at a time, and each insert's returned id is set on the
                    // object that goes into the response.
                    incidentattachment = ConvertToIncidentAttachment(attachments[i], incidentId, _currentUserDetails.CurentUserId);
                    incidentattachment.Id = _repo.InsertIncidentAttachment(incidentattachment);
                    incidentAttachments.Add(incidentattachment);
                }

                if (incidentAttachments.Count > 0)
                {
                    // DivisionId.Value throws when the incident has no division, and the catch
                    // block turns that into an Error response.
                    var incidentdata = _repo.GetIncidentById(incidentId);
                    var divisionRepo = new DivisionsRepo(_connectionString);
                    divisionRepo.GetDivisionById(incidentdata.DivisionId.Value);
                    var userRepo = new UsersRepo(_connectionString);
                    var userdata = userRepo.GetUserById(_currentUserDetails.CurentUserId);
                    var cronInfo = _repo.GetImmediateNotifDetails(incidentdata.DivisionId.Value, 2);

                    foreach (var cron in cronInfo)
                    {
                        // UserIds is a comma-separated list. int.Parse accepts surrounding spaces,
                        // so lists rejoined with ", " further down still parse.
                        var userIds = cron.UserIds?.Split(',')?.Select(int.Parse)?.ToList();
                        var usersWithSiteAccess = new List<int>();
                        for (var i = 0; i < userIds.Count; i++)
                        {
                            // Only users with access to the incident's location stay on the list.
                            if (CheckIfUserIdHasAccessToSite(userIds[i],incidentdata.LocationId))
                            { 
                                usersWithSiteAccess.Add(userIds[i]);
                            }
                        }
                        // For example, "3,5,8" with access for users 3 and 8 becomes "3, 8". When
                        // no user has access, the result is an empty string.
                        cron.UserIds = string.Join(", ", usersWithSiteAccess);
                    }
                    // Entries left with no recipients are dropped, so an upload can succeed
                    // without sending any notification.
                    cronInfo = cronInfo.Where(c => !string.IsNullOrEmpty(c.UserIds)).ToList();
                    if (cronInfo != null && cronInfo.Any())
                    {
                        // Fields are numbered from 1 for each cron entry. For example, two entries
                        // give CronCountEmail = 2 plus the keys
                        // IncidentID1Email…attachmentCount1Email and
                        // IncidentID2Email…attachmentCount2Email.
                        var theEvent = new Event(Events.ESCALATE_NOTIFICATION.ToString());
                        theEvent.Add("IsImmediate", "Yes");
                        theEvent.Add("CronCountEmail", cronInfo.Count);
                        // A single CronDiffDBO is reused: each iteration overwrites its master id
                        // and time before inserting a new Immediate escalation row.
                        var escalatedCron = new CronDiffDBO();
                        for (int i = 0; i < cronInfo.Count; i++)
                        {
                            theEvent.Add("IncidentID" + (i + 1) + "Email", incidentdata.Id);
                            theEvent.Add("IncidentUID" + (i + 1) + "Email", incidentdata.IncidentUid);
                            theEvent.Add("UserIDs" + (i + 1) + "Email", cronInfo[i].UserIds);
                            escalatedCron.EscalatedMasterId = cronInfo[i].EscalatedMasterId;
                            escalatedCron.NotificationTime = cronInfo[i].NotificationTime;
                            escalatedCron.EscalateCronId = _repo.InsertEscaltedCron(escalatedCron, (int)incidentdata.Id, EscalateType.Immediate);
                            // The id returned by the insert is placed in the event so the consumer
                            // can tie the notification to that escalation row.
                            theEvent.Add("EscalateCronID" + (i + 1) + "Email", escalatedCron.EscalateCronId);
                            theEvent.Add("attachmentCount" + (i + 1) + "Email", incidentAttachments.Count);
                        }
                        LogInfo("Pushing Immediate Notification object to NSQ ", null, nameof(UploadMedia));
                        LogInfo("NotificationObject: {@Object}", theEvent, nameof(UploadMedia));
                        // The topic name comes from the ESCALATE_NOTIFICATION_TOPIC_NAME app
                        // setting.
                        NsqHelper.AddToNSQ(theEvent, ConfigurationManager.AppSettings["ESCALATE_NOTIFICATION_TOPIC_NAME"]);
                        
                    }

                    bResponse.Status = ResponseStatus.Success;
                    bResponse.Data = new BaseResponseData
                    {
                        IncidentAttachments = incidentAttachments,
                    };
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(UploadMedia));
                bResponse.Message = "An unexpected error occurred.";
                bResponse.Status = ResponseStatus.Error;
            }

            return bResponse;
        }
        /// <summary>
        /// Copies the saved path and the enum name of the type into a row for the incident. It
        /// expects AttachmentType to be non-null, which UploadMedia checks first.
        /// </summary>
        private IncidentAttachmentDBO ConvertToIncidentAttachment(Attachment attachment, int incidentId, int userId)
        {
            return new IncidentAttachmentDBO
            {
                MediaUrl = attachment.RelativePath,
                IncidentId = incidentId,
                Type = attachment.AttachmentType.Value.ToString(),
                UserId = userId
            };
        }
        /// <summary>
        /// GetAttachmentFolder
        /// </summary>
        /// <param name="attachmentType"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        private string GetAttachmentFolder(AttachmentType attachmentType, int orgId)
        {
            // The key is built from the upper-cased enum member name, so a member X reads the
            // INCIDENTS_ATTACHMENTS_X_FOLDER setting.
            string configKey = $"INCIDENTS_ATTACHMENTS_{attachmentType.ToString().ToUpper()}_FOLDER";
            // The setting is a composite format string with {0} replaced by orgId; for example,
            // "media/{0}/files" with orgId 12 gives "media/12/files". A missing key gives a null
            // format, which throws.
            return string.Format(ConfigurationManager.AppSettings[configKey], orgId);
        }

        /// <summary>
        /// ResolveStatus
        /// </summary>
        /// <param name="incident"></param>
        /// <returns></returns>
        public BaseResponse ResolveStatus(IncidentDBO incident)
        {
            // Stays Fail on validation failures and when the resolve update touches no rows.
            var bResponse = new BaseResponse(ResponseStatus.Fail);
            var incidentIdList = new List<int>();
            MySqlTransaction txn = null;

            try
            {
                // The connection is opened before validation, so the early returns below happen
                // before any transaction exists.
                _conn.Open();
                var incidentStatusList = _repo.GetIncidentStatusesByOrgId(_currentUserDetails.OrgId);
                if (!incidentStatusList.Any())
                {
                    bResponse.Message = "No Incident Statuses found for the requested organisation.";
                    return bResponse;
                }
                // Looks up the position of the requested status. An id not found among the
                // organisation's statuses yields 0.
                int incidentStatusPosition = incidentStatusList
                    .Where(status => status.Id == incident.IncidentStatusId)
                    .Select(status => status.Position)
                    .FirstOrDefault();

                // A status id of 0 is rejected only when similar incidents are not being resolved.
                // The message goes into Data, not Message, and the status stays Fail.
                if (incident.IncidentStatusId == 0 && !incident.ResolveSimilarIncidents)
                {
                    bResponse.Data = new { Data = "Incident Status is required." };
                    return bResponse;
                }
                // The transaction starts only after validation passes, so the catch block rolls
                // back only once this line has run.
                txn = _conn.BeginTransaction();
                // Similar incidents are updated only when the flag is set and the target status is
                // Resolved.
                if (incident.ResolveSimilarIncidents == true && incident.IncidentStatus == IncidentStatus.Resolved)
                {
                    incidentIdList = _repo.GetSimilarIncidentIdDetails(_currentUserDetails.ResourceId);
                    if (incidentIdList.Count > 0)
                    {
                        _repo.UpdateSimilarIncidents(incidentIdList, incident.IncidentStatusId, incidentStatusPosition);
                    }
                }
                // The incident id and organisation are overwritten from the caller's context, so
                // the values sent in the body are ignored.
                incident.Id = _currentUserDetails.ResourceId;
                incident.OrganisationId = _currentUserDetails.OrgId;
                incident.IncidentStatus = incident.IncidentStatus;
                incident.Comments = incident.Comments;
                var resolveIncident = _repo.ResolveIncidentStatus(incident);
                // The organisation-level flag returned here decides whether the owner is sent a
                // resolution notification.
                var incidentResolveStatus = _repo.GetIncidentsResolutionStatus(_currentUserDetails.OrgId);
                if (resolveIncident > 0)
                {
                    if (incidentResolveStatus)
                    {
                        // The incident is reloaded through a separate repository, and
                        // OwnerId.Value throws when the incident has no owner.
                        var incidentIdDetails = new IncidentsRepo(_connectionString).GetIncidentById(_currentUserDetails.ResourceId);
                        var deviceTokenDetails = new UserDeviceRepo(_connectionString).GetUserDeviceDetails(incidentIdDetails.OwnerId.Value);
                        // The event is queued only when the owner has device details and the new
                        // status is Resolved.
                        if ((deviceTokenDetails != null) && incident.IncidentStatus.Equals(IncidentStatus.Resolved))
                        {
                            AddNewIncidentResolutionEventToQueue(incidentIdDetails.OwnerId.Value, _currentUserDetails.ResourceId);
                        }
                    }
                    bResponse.Status = ResponseStatus.Success;
                }
                // The transaction commits even when no row was resolved; in that case the response
                // stays Fail.
                txn.Commit();
            }
            catch (Exception ex)
            {
                if (txn != null)
                    txn.Rollback();
                LogError(ex, null, nameof(ResolveStatus));
                bResponse.Message = "An unexpected error occurred.";
                bResponse.Status = ResponseStatus.Error;
            }
            return bResponse;
        }

        /// <summary>
        /// ValidateCheckListResponse
        /// </summary>
        /// <param name="incidentsCheckLists"></param>
        /// <param name="checkListRequest"></param>
        /// <returns></returns>
        public bool ValidateCheckListResponse(List<int> incidentsCheckLists, List<CheckListDetails> checkListRequest)
        {
            // Counts each request item once for every matching id in incidentsCheckLists, and
            // returns true when that count equals the request size. An empty request gives true.
            // With duplicates, request [5] against [5,5] gives 2 ≠ 1, so false, while request
            // [5,9] against [5,5] gives 2 = 2, so true.
            bool status = false;
            List<CheckListDetails> checkListResult = new List<CheckListDetails>();
            foreach (CheckListDetails checkList in checkListRequest)
            {
                for (int index = 0; index < incidentsCheckLists.Count; index++)
                {
                    if (checkList.CheckListId == incidentsCheckLists[index])
                    {
                        checkListResult.Add(checkList);
                    }
                }
            }
            if (checkListRequest.Count == checkListResult.Count)
            {
                status = true;
            }
            return status;
        }

        /// <summary>
        /// GetAssignedIncidents
        /// </summary>
        /// <param name="objIncidentFilter"></param>
        /// <returns></returns>
        public BaseResponse GetAssignedIncidents(IncidentsFilter objIncidentFilter)
        {
            var bResponse = new BaseResponse(ResponseStatus.Success);
            var userId = 0;

            try
            {
                userId = _currentUserDetails.CurentUserId;
                // MAX_PAGE_LIMIT caps the page size. A missing setting converts to 0, which caps
                // any positive limit to 0.
                var pageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                int records = 0;
                objIncidentFilter.PageLimit = objIncidentFilter.PageLimit > pageLimit
                    ? pageLimit
                    : objIncidentFilter.PageLimit;
                // Turns the 1-based page number into a row offset: page 3 with limit 20 gives 40,
                // and page 1 gives 0.
                objIncidentFilter.PageNumber = (objIncidentFilter.PageNumber - 1) * objIncidentFilter.PageLimit;
                // A null OrgId becomes an empty list before the filter reaches the repository.
                if (objIncidentFilter.OrgId == null)
                {
                    objIncidentFilter.OrgId = new List<int>();
                }
                if (objIncidentFilter.DivisionId == null)
                {
                    // A null DivisionId is filled with divisions looked up for the current user.
                    objIncidentFilter.DivisionId = new NotificationsRepo(_connectionString).GetDivisionStaffByUserId(_currentUserDetails.CurentUserId, 3);
                }

                var list = _repo.GetAssignedIncidents(objIncidentFilter, userId, out records);
                // The total count is added whenever the limit or offset is positive, which
                // includes page 1; it is left out only when both are zero or less.
                if (objIncidentFilter.PageNumber > 0 || objIncidentFilter.PageLimit > 0)
                {
                    bResponse.Data = new BaseResponseData
                    {
                        Incidents = list,
                        TotalNumberOfRecords = records
                    };
                }
                else
                {
                    bResponse.Data = new BaseResponseData
                    {
                        Incidents = list
                    };
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetAssignedIncidents));
                bResponse.Message = "An unexpected error occurred.";
                bResponse.Status = ResponseStatus.Error;
            }

            return bResponse;
        }

        /// <summary>
        /// GetFieldStaffs
        /// </summary>
        /// <param name="incidentId"></param>
        /// <returns></returns>
        public BaseResponse GetFieldStaffs(int incidentId)
        {
            // The field staff list from the repository is returned unchanged for the given
            // incident.
            var bResponse = new BaseResponse(ResponseStatus.Success);

            try
            {
                var list = _repo.GetFieldStaffData(incidentId);
                bResponse.Data = new BaseResponseData
                {
                    FieldStaff = list,
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetFieldStaffs));
                bResponse.Message = "An unexpected error occurred.";
                bResponse.Status = ResponseStatus.Error;
            }

            return bResponse;
        }

        /// <summary>
        /// UpdateIncidentAssignedTo
        /// </summary>
        /// <param name="assignedTo"></param>
        /// <returns></returns>
        public BaseResponse UpdateIncidentAssignedTo(int? assignedTo)
        {
            // Stays Fail when the update touches no rows; the transaction is still committed in
            // that case.
            var bResponse = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction txn = null;
            try
            {
                _conn.Open();
                txn = _conn.BeginTransaction();
                var orgId = _currentUserDetails.OrgId;
                // The incident being reassigned is the resource in the caller's context, not a
                // parameter.
                var incidentId = _currentUserDetails.ResourceId;
                var previousAssignedToId = _repo.GetIncidentAssignedToId(incidentId);
                // Existing escalations are deleted only when a non-null assignee differs from the
                // current one. Passing null skips the delete, the activity and the notification,
                // but still runs the update.
                if (assignedTo != null && previousAssignedToId != assignedTo)
                {
                    _repo.DeleteIncidentEscalationsByIncidentId(incidentId);
                }
                if (_repo.UpdateIncidentAssignedTo(assignedTo, incidentId) > 0)
                {
                    // Loads the incident's UID for the activity text.
                    var incidentEntity = _repo.GetIncidentStatusAndUID(incidentId);

                    var currentUserName = new UsersRepo(_connectionString).GetUserNameById(_currentUserDetails.CurentUserId);
                    var organisationName = new OrganisationRepo(_connectionString).GetOrganisationName(_currentUserDetails.OrgId);
                    // Names for the caller, the organisation and the new assignee are gathered to
                    // fill the activity's value object.
                    var assignedNameTo = new UsersRepo(_connectionString).GetUserNameById(assignedTo);
                    if (assignedTo != null && previousAssignedToId != assignedTo)
                    {
                        var valueObject = new {
                            CurrentUserName = currentUserName,
                            IncidentUID = incidentEntity.IncidentUid,
                            OrganisationName = organisationName,
                            AssignedToName = assignedNameTo
                        };

                        // Records an INCIDENT_ASSIGNMENT activity whose value object holds the
                        // names and the incident UID gathered above.
                        InsertIncidentActivity(Convert.ToInt32(incidentId), orgId, ActivityType.INCIDENT_ASSIGNMENT, _currentUserDetails.CurentUserId, valueObject, false);
                        Event theEvent = new Event(Events.ASSIGNED_TO_NOTIFICATION.ToString());
                        theEvent.Add("AssignedIncidentID", incidentId);
                        theEvent.Add("AssignedToID", assignedTo);
                        LogInfo("Pushing Assigned To Notification object to NSQ", null, nameof(UpdateIncidentAssignedTo));
                        LogInfo("NotificationObject: {@Object}", theEvent, nameof(UpdateIncidentAssignedTo));
                        // The event carries the incident and assignee ids and is sent to the
                        // NOTIFICATIONS_TOPIC_NAME topic along with the caller's organisation id.
                        NsqHelper.AddToNSQ(theEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, _currentUserDetails.OrgId);
                    }
                    bResponse.Status = ResponseStatus.Success;
                }
                txn.Commit();
                return bResponse;
            }
            catch (Exception ex)
            {
                if (txn != null)
                    txn.Rollback();
                bResponse.Status = ResponseStatus.Error;
                bResponse.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateIncidentAssignedTo));
            }

            return bResponse;
        }

        /// <summary>
        /// GetIncidentHistory
        /// </summary>
        /// <param name="objIncidentHistoryFilter"></param>
        /// <returns></returns>
        public BaseResponse GetIncidentHistory(IncidentHistoryFilter objIncidentHistoryFilter)
        {
            var bResponse = new BaseResponse(ResponseStatus.Success);
            var incidentId = 0;
            List<int> incidentIdList = new List<int>();

            try
            {
                // History is read for the incident in the caller's context.
                incidentId = _currentUserDetails.ResourceId;
                var pageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                int records = 0;
                objIncidentHistoryFilter.PageLimit = objIncidentHistoryFilter.PageLimit > pageLimit
                    ? pageLimit
                    : objIncidentHistoryFilter.PageLimit;
                // Uses the same page-to-offset conversion as GetAssignedIncidents; for example,
                // page 2 with limit 10 gives offset 10.
                objIncidentHistoryFilter.PageNumber = (objIncidentHistoryFilter.PageNumber - 1) * objIncidentHistoryFilter.PageLimit;
                // In similar mode, the ids of similar incidents plus the current incident are
                // queried together; otherwise only the current one is.
                if (objIncidentHistoryFilter.SimilarIncidentHistory)
                {
                    var similarIncidentList = _repo.GetSimilarIncidentIdDetails(incidentId);
                    similarIncidentList.Add(incidentId);
                    incidentIdList = similarIncidentList;
                }
                else
                {
                    incidentIdList.Add(incidentId);
                }
                var data = _repo.GetIncidentHistory(objIncidentHistoryFilter, incidentIdList, out records);
                AuditLogBLL auditLogBLL = new AuditLogBLL(_connectionString, _currentUserDetails);
                // Blocks on the async call with .Result. Comments are fetched only for the current
                // incident, using the OrgId from the filter.
                var auditLogList = auditLogBLL.GetEntityComments(objIncidentHistoryFilter.OrgId, null, incidentId, AuditLogEntityType.Incident.ToString()).Result;
                // Audit comments are mapped into the history shape so both can be merged and
                // sorted in one list.
                var commentsAuditLog = auditLogList.Select(c => new IncidentHistoryDBO
                {
                    Id = c.Id,
                    IncidentId = incidentId,
                    IncidentUpdateComments = c.Comments,
                    Created = c.CreatedOn,
                    CreatedBy = c.CommentedByName,
                    CreatedById = c.CreatedBy,
                    CreatedByPicture = c.CreatedByPicture
                }).ToList();
                if (data == null)
                {
                    data = new List<IncidentHistoryDBO>();
                }
                // The merged list is ordered newest first. TotalNumberOfRecords remains the
                // repository's count, which does not include these comments.
                data = data.Concat(commentsAuditLog).OrderByDescending(x => x.Created).ToList();  

                if (objIncidentHistoryFilter.PageNumber > 0 || objIncidentHistoryFilter.PageLimit > 0)
                {
                    if (data != null)
                    {
                        // Attachments for all queried incidents are fetched once and then matched
                        // to each entry by EntityId equal to the entry's Id.
                        var attachment = _repo.GetIncidentHistoryAttachments(incidentIdList);
                        for (var i = 0; i < data.Count; i++)
                        {
                            data[i].Attachments = attachment.Where(x => x.EntityId == data[i].Id).ToList();
                        }
                        bResponse.Data = new BaseResponseData
                        {
                            IncidentHistory = data,
                            TotalNumberOfRecords = records
                        };
                        bResponse.Status = ResponseStatus.Success;
                    }
                }
                else
                {
                    if (data != null)
                    {
                        var attachment = _repo.GetIncidentHistoryAttachments(incidentIdList);
                        for (var i = 0; i < data.Count; i++)
                        {
                            data[i].Attachments = attachment.Where(x => x.EntityId == data[i].Id).ToList();
                        }
                        bResponse.Data = new BaseResponseData
                        {
                            IncidentHistory = data
                        };
                        bResponse.Status = ResponseStatus.Success;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetIncidentHistory));
                bResponse.Message = "An unexpected error occurred.";
                bResponse.Status = ResponseStatus.Error;
            }
            return bResponse;
        }
    }
}

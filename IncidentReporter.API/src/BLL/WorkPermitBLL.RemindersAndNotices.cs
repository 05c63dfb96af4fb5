/*
 * Handles the reminder and notification side of work permits: it writes per-user reminder rows
 * with UTC trigger times, and it builds notification events that are pushed to an NSQ topic read
 * from app settings. Creating and updating reminders both run inside a MySQL transaction supplied
 * by the caller. An update first deletes every existing reminder and status row for the permit,
 * then rebuilds them the same way creation does. Each notification sender loads the permit, the
 * organisation and user names through repositories that share the class's connection, fills an
 * Event with named fields, logs it and pushes it. The clone helpers make detached copies of
 * permits and categories through a JSON round trip.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL

{
    public partial class WorkPermitBLL : BaseBLL
    {
        /// <summary>
        /// Makes a detached copy by serializing to JSON and reading it back, so changes to the copy
        /// never reach the source object. Only members Json.NET serializes survive; anything it
        /// skips comes back at its default value, and a null source comes back as null.
        /// </summary>
        private WorkPermitDBO CloneWorkPermit(WorkPermitDBO source)
        {
            var serialized = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<WorkPermitDBO>(serialized);
        }

        /// <summary>
        /// Same JSON round trip as CloneWorkPermit, applied to a category.
        /// </summary>
        private WorkPermitCategoryDBO CloneWorkPermitCategory(WorkPermitCategoryDBO source)
        {
            var serialized = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<WorkPermitCategoryDBO>(serialized);
        }

        /// <summary>
        /// Writes one reminder row and one pending status row per recipient for every entry in
        /// RemindersConfig, all on the given transaction, so they commit or roll back with the
        /// caller's work. workPermitResponse must already carry the new permit's Id, SiteId,
        /// OrganisationId and a non-null DueDate. A null RemindersConfig throws as soon as the loop
        /// starts.
        /// </summary>
        private async Task CreateWorkPermitRemindersAsync(CreateWorkPermitRequestDTO request, WorkPermitResponseDTO workPermitResponse, MySqlTransaction transaction)
        {
            List<WorkPermitReminderDTO> groupedReminders = new List<WorkPermitReminderDTO>();

            List<WorkPermitReminderDBO> remindersToInsert = new List<WorkPermitReminderDBO>();
            List<WorkPermitReminderStatusDBO> remindersStatusesToInsert = new List<WorkPermitReminderStatusDBO>();

            foreach (var dto in request.RemindersConfig)
            {
                // An entry with no recipients produces no rows and no group id.
                if (dto.UserId == null || dto.UserId.Count == 0)
                    continue;

                // One id per config entry, shared by every per-user row created from it, so those
                // rows can be recognised as one reminder setting.
                string reminderUid = Guid.NewGuid().ToString();
                // Recipients are filtered against the users of the permit's site. An id not in
                // this list gets no reminder, and an entry whose users all fall outside the site
                // inserts nothing.
                List<int> siteUsers = _repo.GetUserIdsByWorkPermitSite(workPermitResponse.SiteId);

                List<int> finalUsers = new List<int>();

                foreach (int userId in dto.UserId)
                {
                    if (!siteUsers.Contains(userId)) continue;
                    // Each row holds a single-user UserId list, so a config entry for three users
                    // becomes three reminder rows.
                    WorkPermitReminderDBO workPermitReminder = new WorkPermitReminderDBO
                    {
                        OrganisationId = workPermitResponse.OrganisationId,
                        WorkPermitId = workPermitResponse.Id,
                        Days = dto.Days,
                        Hours = dto.Hours,
                        Minutes = dto.Minutes,
                        Notification = dto.Notification,
                        Email = dto.Email,
                        Whatsapp = dto.Whatsapp,
                        ReminderTime = dto.ReminderTime,
                        WorkPermitUid = reminderUid,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        Status = true,
                        UserId = new List<int> { userId }
                    };

                    // The returned id links the status row built below to this reminder row.
                    int reminderId = await _repo.InsertWorkPermitReminder(workPermitReminder, transaction);

                    // ReminderTime 0 places the trigger before the due date and 1 places it after;
                    // any other value leaves the trigger at the due date. .Value throws if DueDate
                    // is null. Example: a due time of 09:00 with ReminderTime 0, Days 1, Hours 2
                    // and Minutes 30 gives 06:30 on the previous day.
                    DateTime reminderTriggerDate = workPermitResponse.DueDate.Value;
                    if (dto.ReminderTime == 0)
                        reminderTriggerDate = reminderTriggerDate.AddDays(-dto.Days).AddHours(-dto.Hours).AddMinutes(-dto.Minutes);
                    else if (dto.ReminderTime == 1)
                        reminderTriggerDate = reminderTriggerDate.AddDays(dto.Days).AddHours(dto.Hours).AddMinutes(dto.Minutes);

                    // The shifted time is read as wall-clock time in the organisation's zone and
                    // turned into UTC. With a zone two hours ahead of UTC, 06:30 becomes 04:30
                    // UTC. An id the system does not know makes FindSystemTimeZoneById throw
                    // TimeZoneNotFoundException, which ends the method inside the transaction.
                    var timeZone = TimeZoneInfo.FindSystemTimeZoneById(new OrganisationRepo(this._conn).GetTimeZoneByOrgId(workPermitResponse.OrganisationId));
                    reminderTriggerDate = TimeZoneInfo.ConvertTimeToUtc(reminderTriggerDate, timeZone);

                    // Every status row starts as Pending with the computed UTC trigger time;
                    // TriggeredOn and CreatedOn both take the current UTC time.
                    var workPermitReminderStatus = new WorkPermitReminderStatusDBO
                    {
                        OrganisationId = workPermitResponse.OrganisationId,
                        ReminderId = reminderId,
                        WorkPermitId = workPermitResponse.Id,
                        UserId = userId,
                        ReminderStatus = (int)ReminderStatus.Pending,
                        TriggeredOn = DateTime.UtcNow,
                        ReminderTriggerDate = reminderTriggerDate,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = null
                    };

                    // The status row is inserted inside the same transaction as the reminder row,
                    // so the two inserts are rolled back together.
                    await _repo.InsertWorkPermitReminderStatus(workPermitReminderStatus, transaction);

                    // Only users that actually got rows are recorded for the grouped summary.
                    finalUsers.Add(userId);
                }

                // A summary is kept only when at least one recipient passed the site filter, and
                // it carries the same group id as the rows.
                if (finalUsers.Any())
                {
                    groupedReminders.Add(new WorkPermitReminderDTO
                    {
                        UserId = finalUsers,
                        Days = dto.Days,
                        Hours = dto.Hours,
                        Minutes = dto.Minutes,
                        Notification = dto.Notification,
                        Email = dto.Email,
                        Whatsapp = dto.Whatsapp,
                        ReminderTime = dto.ReminderTime,
                        WorkPermitUid = reminderUid
                    });
                }
            }
        }
        
        /// <summary>
        /// Replaces rather than merges: every reminder and status row of the permit is removed,
        /// then the config is rebuilt the same way CreateWorkPermitRemindersAsync builds it. An
        /// empty RemindersConfig therefore leaves the permit with no reminders.
        /// </summary>
        private async Task UpdateWorkPermitRemindersAsync(UpdateWorkPermitRequestDTO request, WorkPermitDBO workPermit, MySqlTransaction transaction)
        {
            // The deletes run before the inserts and inside the transaction. If a later step
            // fails, the old reminders are restored on rollback.
            await _repo.DeleteWorkPermitRemindersByWorkPermitId(workPermit.Id, transaction);
            // Status rows are also cleared by permit id, so none from the old reminders remain
            // beside the new ones.
            await _repo.DeleteWorkPermitReminderStatusByWorkPermitId(workPermit.Id, transaction);

            List<WorkPermitReminderDTO> groupedReminders = new List<WorkPermitReminderDTO>();

            List<WorkPermitReminderDBO> remindersToInsert = new List<WorkPermitReminderDBO>();
            List<WorkPermitReminderStatusDBO> remindersStatusesToInsert = new List<WorkPermitReminderStatusDBO>();

            foreach (var dto in request.RemindersConfig)
            {
                if (dto.UserId == null || dto.UserId.Count == 0)
                    continue;

                string reminderUid = Guid.NewGuid().ToString();
                // Recipients are checked against request.SiteId, the site sent with the update,
                // not the site stored on workPermit. A site change in the same request therefore
                // decides who keeps a reminder.
                List<int> siteUsers = _repo.GetUserIdsByWorkPermitSite(request.SiteId);

                List<int> finalUsers = new List<int>();

                foreach (int userId in dto.UserId)
                {
                    if (!siteUsers.Contains(userId)) continue;
                    // Unlike creation, ModifiedBy and ModifiedOn are filled in on the new rows as
                    // well.
                    WorkPermitReminderDBO workPermitReminder = new WorkPermitReminderDBO
                    {
                        OrganisationId = workPermit.OrganisationId,
                        WorkPermitId = workPermit.Id,
                        Days = dto.Days,
                        Hours = dto.Hours,
                        Minutes = dto.Minutes,
                        Notification = dto.Notification,
                        Email = dto.Email,
                        Whatsapp = dto.Whatsapp,
                        ReminderTime = dto.ReminderTime,
                        WorkPermitUid = reminderUid,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        Status = true,
                        UserId = new List<int> { userId }
                    };

                    int reminderId = await _repo.InsertWorkPermitReminder(workPermitReminder, transaction);

                    // Same trigger arithmetic and UTC conversion as in creation, based on the
                    // stored permit's DueDate, which must not be null.
                    DateTime reminderTriggerDate = workPermit.DueDate.Value;
                    if (dto.ReminderTime == 0)
                        reminderTriggerDate = reminderTriggerDate.AddDays(-dto.Days).AddHours(-dto.Hours).AddMinutes(-dto.Minutes);
                    else if (dto.ReminderTime == 1)
                        reminderTriggerDate = reminderTriggerDate.AddDays(dto.Days).AddHours(dto.Hours).AddMinutes(dto.Minutes);

                    var timeZone = TimeZoneInfo.FindSystemTimeZoneById(new OrganisationRepo(this._conn).GetTimeZoneByOrgId(workPermit.OrganisationId));
                    reminderTriggerDate = TimeZoneInfo.ConvertTimeToUtc(reminderTriggerDate, timeZone);

                    // Each rebuilt status row starts again as Pending, whatever state the deleted
                    // row was in.
                    var workPermitReminderStatus = new WorkPermitReminderStatusDBO
                    {
                        OrganisationId = workPermit.OrganisationId,
                        ReminderId = reminderId,
                        WorkPermitId = workPermit.Id,
                        UserId = userId,
                        ReminderStatus = (int)ReminderStatus.Pending,
                        TriggeredOn = DateTime.UtcNow,
                        ReminderTriggerDate = reminderTriggerDate,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow
                    };

                    await _repo.InsertWorkPermitReminderStatus(workPermitReminderStatus, transaction);

                    finalUsers.Add(userId);
                }

                if (finalUsers.Any())
                {
                    groupedReminders.Add(new WorkPermitReminderDTO
                    {
                        UserId = finalUsers,
                        Days = dto.Days,
                        Hours = dto.Hours,
                        Minutes = dto.Minutes,
                        Notification = dto.Notification,
                        Email = dto.Email,
                        Whatsapp = dto.Whatsapp,
                        ReminderTime = dto.ReminderTime,
                        WorkPermitUid = reminderUid
                    });
                }
            }

            LogInfo($"[WorkPermit] Updated WorkPermit reminders successfully.");
        }

        /// <summary>
        /// Sends one event for a status change. A rejection goes only to the permit's initiator
        /// under its own event name, and every other status goes to the approvers plus the
        /// department in-charge. statusPosition is compared with WorkPermitStatusEnum values, and a
        /// value not matched below is announced as Updated. The permit for orgId and workPermitId
        /// must exist, as its fields are read directly.
        /// </summary>
        private async Task SendWorkPermitStatusChangeNotificationAsync(int workPermitId, int statusPosition, int orgId)
        {
            var approversRecipientIds = _repo.GetApproversByWorkPermitId(workPermitId, orgId);
            // Repeated approver ids are collapsed here, and again after the in-charge is added.
            // Example: approvers 5, 7, 5 with in-charge 7 give [5, 7].
            var approverIds = approversRecipientIds
                .Select(a => a.UserId)
                .Distinct()
                .ToList();
            OrganisationRepo _orgRepo = new OrganisationRepo(_conn);
            var currentOrganisationDetails = await _orgRepo.GetOrgById(orgId);
            var workPermit = await _repo.GetWorkPermitById(orgId, workPermitId);
            // The department in-charge, when set, receives status changes alongside the approvers.
            if (workPermit.DepartmentInchargeId != null)
                approverIds.Add(workPermit.DepartmentInchargeId.Value);
            approverIds = approverIds.Distinct().ToList();
            int currentUserId = _currentUserDetails.CurentUserId;
            UsersRepo _usersRepo = new UsersRepo(_conn);
            // The current user's name, sent as the person who made the change.
            var _changedBy = _usersRepo.GetUserNameById(currentUserId);
            string statusName = "Updated";

            switch (statusPosition)
            {
                case (int)WorkPermitStatusEnum.Submit: statusName = "Submitted"; break;
                case (int)WorkPermitStatusEnum.Cancel: statusName = "Cancelled"; break;
                case (int)WorkPermitStatusEnum.Approve: statusName = "Approved"; break;
                case (int)WorkPermitStatusEnum.Clarify: statusName = "Clarified"; break;
                case (int)WorkPermitStatusEnum.Close: statusName = "Closed"; break;
            }
            // Reject is handled outside the switch because it changes both the event name and the
            // recipients; the approver list built above plays no part on this path.
            if (statusPosition == (int)WorkPermitStatusEnum.Reject)
            {
                int creatorId = workPermit.InitiatedBy;
                List<int> creatorIds = new List<int> { creatorId };
                statusName = "Rejected";
                var notificationObjectToCreator = new IncidentReporter.DAL.Models.Event("WORK_PERMIT_REJECTED_MAIL_TO_REQUESTOR");
                notificationObjectToCreator.Add("WorkPermitId", workPermitId.ToString());
                notificationObjectToCreator.Add("NewStatus", statusName);
                // Recipients travel as a JSON array string, here holding only the initiator, for
                // example [42].
                notificationObjectToCreator.Add("RecipientIds", JsonConvert.SerializeObject(creatorIds));
                notificationObjectToCreator.Add("RejectedByName", _changedBy);
                notificationObjectToCreator.Add("OrgId", orgId);

                LogInfo("NotificationObject: {@Object}", notificationObjectToCreator);
                LogInfo("Pushing WorkPermit rejection mail to NSQ");
                // The topic name comes from the NOTIFICATIONS_TOPIC_NAME app setting, the same key
                // every sender in this class pushes to.
                NsqHelper.AddToNSQ(notificationObjectToCreator, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
            }
            else
            {
                // Approver ids are sent as a JSON array string, for example [5,7].
                string serialized = JsonConvert.SerializeObject(approverIds);
                var notificationObject = new IncidentReporter.DAL.Models.Event("WORK_PERMIT_STATUS_CHANGE_TO_APPROVERS");
                notificationObject.Add("WorkPermitId", workPermitId.ToString());
                notificationObject.Add("NewStatus", statusName);
                notificationObject.Add("ApproverIds", serialized);
                notificationObject.Add("ChangedByName", _changedBy);
                notificationObject.Add("SiteName", workPermit.SiteName);
                notificationObject.Add("CreatedBy", workPermit.InitiatedByName);
                notificationObject.Add("WorkPermitUid", workPermit.Uid);
                notificationObject.Add("OrgId", orgId);
                notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);

                LogInfo("NotificationObject: {@Object}", notificationObject);
                LogInfo("Pushing WorkPermit status change notification to NSQ");
                NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
            }
        }

        /// <summary>
        /// Picks the first group of approvers to tell about a submitted permit and pushes one
        /// creation event for them. LevelOne approvers take priority; only when there are none does
        /// it fall back to LevelTwo approvers with Sequence 1. Nothing is sent when no recipient is
        /// found or the permit cannot be loaded, and both cases are only logged.
        /// </summary>
        private async Task SendWorkPermitSubmitNotificationAsync(int workPermitId, int statusId, int orgId)
        {
            LogInfo($"Preparing to send WorkPermit 'Submit' status change notification. WorkPermitId: {workPermitId}, OrgId: {orgId}");
            var recipientDetails = _repo.GetApproversByWorkPermitId(workPermitId, orgId);


            var specialApprovers = recipientDetails
                .Where(x => x.ApproverLevel == ApproverLevel.LevelOne)
                .ToList();

            var sequenceApprovers = recipientDetails
        .Where(x => x.ApproverLevel == ApproverLevel.LevelTwo && x.Sequence == 1)
        .ToList();
            List<int> userIds = new List<int>();


            // The branch is chosen by the counts before ids are filtered, so LevelOne approvers
            // whose ids are all 0 or less leave userIds empty and the LevelTwo group is not tried.
            // Example: LevelOne ids 0 and 12 give [12], and LevelTwo is ignored even if present.
            if (specialApprovers.Count > 0)
            {
                userIds = specialApprovers
               .Where(a => a.UserId > 0)
               .Select(a => a.UserId)
               .ToList();
            }
            else if (sequenceApprovers.Count > 0)
            {
                userIds = sequenceApprovers
                .Where(a => a.UserId > 0)
                .Select(a => a.UserId)
                .ToList();
            }

            // Checked before any further lookups, so an empty approver set costs no organisation
            // or permit query.
            if (!userIds.Any())
            {
                LogInfo($"WARNING: No approvers found for WorkPermit. WorkPermitId: {workPermitId}, OrgId: {orgId}");
                return;
            }

            OrganisationRepo _orgRepo = new OrganisationRepo(_conn);
            var currentOrganisationDetails = await _orgRepo.GetOrgById(orgId);

            var workPermit = await _repo.GetWorkPermitById(orgId, workPermitId);
            // A missing permit ends the method with a log entry and no event.
            if (workPermit == null)
            {
                LogInfo($"ERROR: WorkPermit details not found. WorkPermitId: {workPermitId}, OrgId: {orgId}");
                return;
            }

            // Repeated ids are kept once before serializing, so [12, 12, 9] becomes [12, 9].
            userIds = userIds.Distinct().ToList();

            string serialized = JsonConvert.SerializeObject(userIds);

            // The ?. yields null when no status matches statusId.
            string statusName = _repo.GetWorkPermitStatusById(statusId, orgId)?.PastTenseName;

            int currentUserId = _currentUserDetails.CurentUserId;
            UsersRepo _usersRepo = new UsersRepo(_conn);
            var _changedBy = _usersRepo.GetUserNameById(currentUserId);

            LogInfo($"Creating notification event. ChangedBy: {_changedBy}, Approvers JSON: {serialized}");

            var notificationObject = new IncidentReporter.DAL.Models.Event("NOTIFICATION_FOR_WORK_PERMIT_CREATION");
            notificationObject.Add("WorkPermitId", workPermitId.ToString());
            notificationObject.Add("ApproverIds", serialized);
            notificationObject.Add("SiteName", workPermit.SiteName);
            notificationObject.Add("CreatedBy", workPermit.InitiatedByName);
            notificationObject.Add("WorkPermitUid", workPermit.Uid);
            notificationObject.Add("OrgId", orgId);
            notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);


            LogInfo($"NotificationObject: {JsonConvert.SerializeObject(notificationObject)}");
            LogInfo($"Pushing WorkPermit 'Submit' status change notification to NSQ for WorkPermitId: {workPermitId}");
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>
        /// Tells the permit's creator that an approver asked for clarification. The event carries
        /// the creator's id as UserId, the approver's display name and the clarification text. It
        /// also carries the permit's CreatedOn, rendered through DateConversionHelper with the
        /// organisation's time-zone id. The permit must exist, since its fields are read directly.
        /// </summary>
        private async Task SendNotificationToWorkPermitCreatorForClarification(int workPermitId, int orgId, int approverId, string clarification)
        {
            OrganisationRepo _orgRepo = new OrganisationRepo(_conn);
            var currentOrganisationDetails = await _orgRepo.GetOrgById(orgId);
            var workPermit = await _repo.GetWorkPermitById(orgId, workPermitId);
            UsersRepo _usersRepo = new UsersRepo(_conn);
            var approverName = _usersRepo.GetUserDisplayName(approverId);

            int currentUserId = _currentUserDetails.CurentUserId;
            UsersRepo _userRepo = new UsersRepo(_conn);
            var changedBy = _userRepo.GetUserNameById(currentUserId);
            // This is the time-zone id string itself, passed on for formatting rather than
            // resolved to a TimeZoneInfo here.
            var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

            var notificationObject = new IncidentReporter.DAL.Models.Event("WORK_PERMIT_CREATOR_CLARIFICATION_NOTIFICATION");
            notificationObject.Add("UserId", workPermit.CreatedBy.ToString());
            notificationObject.Add("WorkPermitId", workPermit.Id.ToString());
            notificationObject.Add("WorkPermitUid", workPermit.Uid.ToString());
            notificationObject.Add("SiteName", workPermit.SiteName);
            notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);
            notificationObject.Add("ApproverName", approverName);
            notificationObject.Add("Clarification", clarification);
            notificationObject.Add("RequestedOn", DateConversionHelper.ConvertDateTimeToLocalString(workPermit.CreatedOn, timeZone));
            notificationObject.Add("OrgId", orgId);

            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>
        /// Tells the approver identified by approverId that the creator answered a clarification.
        /// The answer time is taken from the permit's ModifiedOn and formatted with the
        /// organisation's time-zone id. The creator is named through InitiatedByName, which must
        /// not be null because ToString is called on it.
        /// </summary>
        private async Task SendNotificationToWorkPermitApproverForClarificationAnswer(int workPermitId, int orgId, int approverId, string clarification, string answer)
        {
            OrganisationRepo _orgRepo = new OrganisationRepo(_conn);
            var currentOrganisationDetails = await _orgRepo.GetOrgById(orgId);
            var workPermit = await _repo.GetWorkPermitById(orgId, workPermitId);
            UsersRepo _usersRepo = new UsersRepo(_conn);
            var approverName = _usersRepo.GetUserDisplayName(approverId);

            int currentUserId = _currentUserDetails.CurentUserId;
            UsersRepo _userRepo = new UsersRepo(_conn);
            var changedBy = _userRepo.GetUserNameById(currentUserId);
            var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
            var notificationObject = new IncidentReporter.DAL.Models.Event("WORK_PERMIT_APPROVER_CLARIFICATION_ANSWER_NOTIFICATION");
            // Here the recipient is the approver, whereas the clarification request goes to the
            // creator.
            notificationObject.Add("UserId", approverId.ToString());
            notificationObject.Add("WorkPermitId", workPermit.Id.ToString());
            notificationObject.Add("WorkPermitUid", workPermit.Uid.ToString());
            notificationObject.Add("SiteName", workPermit.SiteName);
            notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);
            notificationObject.Add("CreatorName", workPermit.InitiatedByName.ToString());
            notificationObject.Add("Clarification", clarification);
            notificationObject.Add("Answer", answer);
            notificationObject.Add("answeredOn", DateConversionHelper.ConvertDateTimeToLocalString(workPermit.ModifiedOn, timeZone));
            notificationObject.Add("OrgId", orgId);

            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }
    }
}

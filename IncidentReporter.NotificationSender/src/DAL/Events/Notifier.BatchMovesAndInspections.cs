/*
 * Sends notifications for two kinds of events on the partial Notifier class. When training
 * participants are moved between batches, it emails the moved participants, pushes to their
 * devices, and emails each opted-in manager who shares a department with at least one of them.
 * When inspections are due, it sends push reminders per user and inspection, from a JSON map of
 * user ids to inspections. Both flows resolve users through UsersRepo and send pushes through
 * AwsHelper.SendAppNotification. Small helpers build an inspection link and fill escalation
 * recipients and notification types from DivisionsRepo by the parent UUID.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using static IncidentReporter.NotificationSender.EmailHelper;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier: PelrivoHelper
    {
        #region Initialisation

        /// <summary>
        /// Read once when the type initialises; a missing "DBCon" entry makes the static
        /// initialiser fail, so no member of Notifier can then be used.
        /// </summary>
        public static readonly string connectionString = ConfigurationManager.ConnectionStrings["DBCon"].ConnectionString;
        private static readonly Logger _linkTraceLogger = LogManager.GetLogger("SubDomainLinks");

        /// <summary>
        /// Only the exact text "true", in any letter case, turns this on; any other value or a
        /// missing setting leaves it false.
        /// </summary>
        private static readonly bool _tracePortalLinks =
            string.Equals(AppConfig.Get("SUBDOMAIN_LINK_LOG"), "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Parsed once from the SUBDOMAIN_HOST_PATTERNS setting and shared by every instance for
        /// the life of the process.
        /// </summary>
        private static readonly Dictionary<string, string> _subDomainHostPatterns =
            SubDomainUrlHelper.ParseHostPatterns(AppConfig.Get("SUBDOMAIN_HOST_PATTERNS"));
        #endregion 
        /// <summary>
        /// Runs the whole notification flow for one batch move; every step shares the org, both
        /// batches, the formatted start date and the links resolved at the top.
        /// </summary>
        public void SendBatchParticipantsMovedNotification(
            string eventName,
            long orgId,
            long tniId,
            long courseId,
            long fromBatchId,
            long toBatchId,
            long movedById,
            string movedUserIdsStr
        )
        {
            // Any exception ends the remaining steps and is logged, not rethrown, so sends made
            // before the failure stay sent.
            try
            {
                // 1. Deserialize user IDs
                var userIds = JsonConvert.DeserializeObject<List<int?>>(movedUserIdsStr);
                // Null or an empty array means no one moved, so nothing is looked up or sent.
                if (userIds == null || !userIds.Any()) return;

                var orgRepo = new OrganisationRepo(_conn);
                var org = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
                var emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
                var emailFromConfig = organisationEmailFromMappings.GetValueOrDefault((int)orgId);

                // 2. Batch Data Resolution
                var oslTimeZoneStr = orgRepo.GetTimeZoneByOrgId((int)orgId) ?? "India Standard Time";
                var userTimeZone = TimeZoneInfo.FindSystemTimeZoneById(oslTimeZoneStr);
                
                var coursesRepo = new CoursesRepo(_conn);
                var fromBatch = coursesRepo.GetBatchDetailsByBatchId((int)fromBatchId);
                var toBatch = coursesRepo.GetBatchDetailsByBatchId((int)toBatchId);
                
                // Both batches are needed for names and the start date, so a missing one stops all
                // notifications.
                if (fromBatch == null || toBatch == null) return;

                // 3. Fetch Moved By User
                var userRepo = new UsersRepo(_conn);
                var movedByUser = userRepo.GetUserById((int)movedById);
                // Trim drops the stray space when a name part is empty, e.g. first name "Ana" with
                // no last name gives "Ana" rather than "Ana ".
                string movedByName = movedByUser != null ? $"{movedByUser.FirstName} {movedByUser.LastName}".Trim() : "System Administrator";

                // 4. Generate Links
                var baseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
                // Both settings are format strings filled with {0} org id, {1} course id and {2}
                // target batch id; the mode link goes to participants and the plain link to
                // managers.
                var modeRelativeUrl = string.Format(ConfigurationManager.AppSettings["BATCH_RECORD_VIEW_MODE_LINK"], orgId, courseId, toBatchId);
                var relativeUrl = string.Format(ConfigurationManager.AppSettings["BATCH_RECORD_VIEW_LINK"], orgId, courseId, toBatchId);
                var portalLinkWithMode = baseUrl + modeRelativeUrl;
                var portalLink = baseUrl + relativeUrl;

                // 5. Convert StartDate to User Timezone
                var utcStartDate = DateTime.SpecifyKind(toBatch.StartDate, DateTimeKind.Utc);
                var formattedNewDate = TimeZoneInfo.ConvertTimeFromUtc(utcStartDate, userTimeZone);
                string formattedDate = formattedNewDate.ToString("dd-MMM-yyyy hh:mm tt");

                // 6. Resolve users and collect their e-mail addresses
                var usersList = userRepo.GetUserByUserIdList(userIds);
                // Blank addresses are dropped and duplicates removed so each address gets a single
                // copy of the one shared email.
                var affectedUsersEmails = usersList
                    .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                    .Select(u => u.Email)
                    .Distinct()
                    .ToList();

                // 7. EMAIL: Send to moved participants
                if (affectedUsersEmails.Any())
                {
                    string emailTemplatePath = GetOrgSpecificTemplatePath((int) orgId, ConfigurationManager.AppSettings["BATCH_PARTICIPANT_MOVED_EMAIL_TEMPLATE"]);
                    // The subject setting may hold {0}, which becomes the target batch name, for
                    // example "Training Schedule Updated: Batch B".
                    string subject = ConfigurationManager.AppSettings["BATCH_PARTICIPANT_MOVED_EMAIL_SUBJECT"] ?? "Training Schedule Updated: {0}";
                    subject = string.Format(subject, toBatch.BatchName);

                    // String format matches: OrganisationName, PreviousBatchName, NewBatchName, NewStartDate, BatchDetailsLink, SignatureFooter
                    object emailData = new
                    {
                        OrganisationName = org?.OrganisationName,
                        PreviousBatchName = fromBatch.BatchName,
                        NewBatchName = toBatch.BatchName,
                        NewStartDate = formattedDate,
                        BatchDetailsLink = portalLinkWithMode,
                        SignatureFooter = emailFooter
                    };

                    // All participant addresses go in one send as a semicolon-separated recipient
                    // list rather than one email each.
                    EmailHelper.SendEmail(
                        emailTemplatePath,
                        subject,
                        emailData,
                        string.Join(";", affectedUsersEmails),
                        "",
                        null,
                        null,
                        null,
                        emailFromConfig
                    );
                }

                // 8. PUSH: Send to moved participants
                var userDevices = GetTargetedUserDevices(eventName, (int)orgId, userIds);
                if (userDevices != null && userDevices.Any())
                {
                    var title = $"Schedule Updated: {toBatch.BatchName}";
                    var description = $"Your training schedule has been moved to {toBatch.BatchName} starting on {formattedDate}. Tap to view.";
                    
                    var notificationDBO = new NotificationDBO()
                    {
                        Description = description,
                        LinkUrl = portalLinkWithMode
                    };

                    var notificationProperties = new PushNotificationProperties()
                    {
                        BatchId = toBatchId,
                        OrganisationId = (int)orgId,
                        NotificationType = NotificationType.TRAINING_BATCH_ALLOCATION
                    };

                    // The same description, link and properties go to every device; one send per
                    // device.
                    foreach (var userDevice in userDevices)
                    {
                        AwsHelper.SendAppNotification(userDevice, notificationDBO, title, _conn.ConnectionString, notificationProperties);
                    }
                }

                // 9. NOTIFY: Managers with departments matching affected participants' departments,
                //    gated by FetchInformToUserIdsBasedOnRolesFromPreference
                int trainingRegisterModuleId = new TaltetorRepo(_conn).GetModuleIdByName("Training register");
                List<int> moveAttendeesAllocatedUserIds = coursesRepo
                    .FetchInformToUserIdsBasedOnRolesFromPreference((int)orgId, trainingRegisterModuleId, "MoveAttendeesAllocated")
                    .GetAwaiter().GetResult();

                if (moveAttendeesAllocatedUserIds != null && moveAttendeesAllocatedUserIds.Any())
                {
                    // Widened to int? because GetUserByUserIdList takes the same nullable id list
                    // used for the moved users.
                    var optedInUserIdsNullable = moveAttendeesAllocatedUserIds.Select(id => (int?)id).ToList();
                    var optedInUsers = userRepo.GetUserByUserIdList(optedInUserIdsNullable)
                        .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                        .ToList();

                    if (optedInUsers.Any())
                    {
                        // Gather all user IDs: affected participants + opted-in users
                        var affectedUserIds = usersList
                            .Where(u => u.Id.HasValue)
                            .Select(u => u.Id.Value)
                            .ToList();
                        var optedInUserIds = optedInUsers.Where(u => u.Id.HasValue).Select(u => u.Id.Value).ToList();

                        // Participants and managers are merged and deduplicated so a single
                        // department query serves both sides of the matching below.
                        var allUserIds = new List<int>(affectedUserIds);
                        allUserIds.AddRange(optedInUserIds);
                        allUserIds = allUserIds.Distinct().ToList();

                        // Batch-fetch departments for all users in one go
                        var userDepartmentsMap = coursesRepo
                            .GetDepartmentNamesByUserIdsAsync(allUserIds, (int)orgId)
                            .GetAwaiter().GetResult();

                        string managerEmailTemplatePath = GetOrgSpecificTemplatePath((int) orgId, ConfigurationManager.AppSettings["BATCH_MANAGER_MOVED_EMAIL_TEMPLATE"]);
                        string managerSubject = ConfigurationManager.AppSettings["BATCH_MANAGER_MOVED_EMAIL_SUBJECT"] ?? "Batch Adjustment Notice: Participants Reassigned to {0}";
                        managerSubject = string.Format(managerSubject, toBatch.BatchName);

                        int emailsSent = 0;

                        // One email per manager, listing only the participants who share a
                        // department name with them, e.g. a manager in {Ops, HR} gets a
                        // participant in {HR} but not one in {Finance}.
                        foreach (var manager in optedInUsers)
                        {
                            // Get manager's departments
                            userDepartmentsMap.TryGetValue(manager.Id.Value, out var managerDepts);
                            // Managers with no department on record cannot match anyone and get no
                            // email.
                            if (managerDepts == null || !managerDepts.Any()) continue;

                            // Check if any affected participant shares at least one department
                            var matchingParticipants = usersList.Where(u =>
                            {
                                userDepartmentsMap.TryGetValue(u.Id.Value, out var participantDepts);
                                return participantDepts != null && participantDepts.Intersect(managerDepts).Any();
                            }).ToList();

                            // A manager with no matching participant is skipped, so emailsSent
                            // counts only managers actually emailed.
                            if (!matchingParticipants.Any()) continue;

                            // Display name wins; otherwise the trimmed first and last name, which
                            // may be empty if both are missing.
                            string managerDisplayName = !string.IsNullOrWhiteSpace(manager.DisplayName)
                                ? manager.DisplayName
                                : $"{manager.FirstName} {manager.LastName}".Trim();

                            string participantNames = string.Join(", ",
                                matchingParticipants.Select(p =>
                                    !string.IsNullOrWhiteSpace(p.DisplayName)
                                        ? p.DisplayName
                                        : $"{p.FirstName} {p.LastName}".Trim()));

                            object managerEmailData = new
                            {
                                ManagerName = managerDisplayName,
                                OrganisationName = org?.OrganisationName,
                                AffectedParticipants = participantNames,
                                PreviousBatchName = fromBatch.BatchName,
                                NewBatchName = toBatch.BatchName,
                                NewStartDate = formattedDate,
                                MovedBy = movedByName,
                                BatchDetailsLink = portalLink,
                                SignatureFooter = emailFooter
                            };

                            EmailHelper.SendEmail(
                                managerEmailTemplatePath,
                                managerSubject,
                                managerEmailData,
                                manager.Email,
                                "",
                                null,
                                null,
                                null,
                                emailFromConfig
                            );
                            emailsSent++;
                        }

                        // Logged only when at least one opted-in user had an email address, even
                        // if the count is zero.
                        PelrivoHelper.LogInfo($"## Department-Matched Batch Move Emails Sent to {emailsSent} Managers ##", null, "SendBatchParticipantsMovedNotification");
                    }
                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(new Exception("Failed to send Batch Participants Moved Notification via NSQ.", ex));
            }
        }
        /// <summary>
        /// Sends push reminders for inspections; the payload maps each user id to that user's
        /// inspections.
        /// </summary>
        public async Task NextInspectionV2CreationReminderExecuteAsync(string inspectionReminder)
        {
            // Blank input, a null result or an empty map end the call without any lookup.
            if (string.IsNullOrWhiteSpace(inspectionReminder))
                return;

            var inspectionsByUser =
                JsonConvert.DeserializeObject<
                    Dictionary<int, List<InspectionDueTodayResponseDto>>>(inspectionReminder);

            if (inspectionsByUser == null || !inspectionsByUser.Any())
                return;

            var usersRepo = new UsersRepo(connectionString);

            foreach (var kvp in inspectionsByUser)
            {
                int userId = kvp.Key;
                var inspections = kvp.Value;

                var user = usersRepo.GetUserById(userId);
                // Unknown users and users with no listed inspections are skipped without affecting
                // the rest of the map.
                if (user == null || inspections == null || !inspections.Any())
                    continue;

                // Picks display name, then the trimmed first and last name, then "User"; the
                // result is used only in the log line.
                string realUserName = !string.IsNullOrWhiteSpace(user.DisplayName)
                    ? user.DisplayName
                    : !string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName)
                        ? $"{user.FirstName} {user.LastName}".Trim()
                        : "User";

                foreach (var inspection in inspections)
                {
                    // Both settings are read for each inspection; if either is blank, every
                    // reminder is skipped.
                    var pushNotificationTitle = ConfigurationManager.AppSettings["NEXT_INSPECTION_CREATION_REMINDER_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                    var pushNotificationBody = ConfigurationManager.AppSettings["NEXT_INSPECTION_CREATION_REMINDER_PUSH_NOTIFICATION_TEMPLATE_BODY"];

                    if (string.IsNullOrWhiteSpace(pushNotificationTitle) || string.IsNullOrWhiteSpace(pushNotificationBody))
                    {
                        continue;
                    }

                    // Devices are fetched again for each inspection of the same user, and a user
                    // with no devices gets no reminder.
                    var userDevices = new UserDeviceRepo(_conn).GetUserDeviceDetails(userId);
                    if (userDevices == null || !userDevices.Any())
                    {
                        continue;
                    }

                    // The title uses InspectionUid alone, while the body falls back to
                    // InspectionName when the uid is blank and to "NA" when the site is blank,
                    // filling {0} and {1}.
                    var pushTitle = string.Format(pushNotificationTitle, inspection.InspectionUid);
                    var pushDescription = string.Format(
                        pushNotificationBody,
                        string.IsNullOrWhiteSpace(inspection.InspectionUid) ? inspection.InspectionName : inspection.InspectionUid,
                        string.IsNullOrWhiteSpace(inspection.SiteName) ? "NA" : inspection.SiteName);
                    var pushLink = BuildInspectionV2ViewLink(inspection.InspectionId);

                    var notificationDbo = new NotificationDBO
                    {
                        Description = pushDescription,
                        LinkUrl = pushLink
                    };

                    // TitleOverride carries the formatted title, while the title argument of the
                    // send is the site name or "Inspection".
                    var notificationProperties = new PushNotificationProperties
                    {
                        InspectionId = inspection.InspectionId,
                        OrganisationId = inspection.OrganisationId,
                        NotificationType = NotificationType.NEW_INSPECTION_CREATED,
                        TitleOverride = pushTitle
                    };

                    _objLogger.Info($"## Sending Next Inspection V2 Creation Reminder Push " +
                                    $"| UserId: {userId} | UserName: {realUserName} | Inspection: {inspection.InspectionUid} ##");

                    foreach (var userDevice in userDevices)
                    {
                        // Null entries in the device list are skipped, so one missing device does
                        // not stop the others.
                        if (userDevice == null)
                            continue;

                        AwsHelper.SendAppNotification(
                            userDevice,
                            notificationDbo,
                            string.IsNullOrWhiteSpace(inspection.SiteName) ? "Inspection" : inspection.SiteName,
                            _conn.ConnectionString,
                            notificationProperties);
                    }
                }
            }

            // Awaits an already completed task, so the method does all its work synchronously
            // before returning.
            await Task.FromResult(0);
        }

        /// <summary>
        /// Returns an empty string when the base URL setting is blank, which leaves the push link
        /// empty.
        /// </summary>
        private string BuildInspectionV2ViewLink(int inspectionId)
        {
            var baseUrl = ConfigurationManager.AppSettings["TELMEVO_PORTAL_BASE_URL"];
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return string.Empty;
            }

            // TrimEnd stops a double slash when the base ends in "/", so both forms of the base
            // give the same link.
            return $"{baseUrl.TrimEnd('/')}/#/inspections-v2/edit-inspection-v2/{inspectionId}";
        }

        /// <summary>
        /// Holds one Ptw row pending with a user, with the status and its update time used with
        /// ReminderInMinutes.
        /// </summary>
        private class PtwPendingWithReminderRecord
        {
            public int? PtwId { get; set; }
            public int? OrganisationId { get; set; }
            public string PermitToWorkUId { get; set; }
            public string WorkLocation { get; set; }
            public string SiteName { get; set; }
            public string JobTypes { get; set; }
            public int PtwStatusId { get; set; }
            public DateTime? StatusUpdatedOn { get; set; }
            public int PendingWithUserId { get; set; }
            public int ReminderInMinutes { get; set; }
        }

        /// <summary>
        /// Joins whatever GetEscalateUserByUUID returns with commas, then splits again, so entries
        /// that hold comma lists are flattened; empty parts are dropped and duplicates removed,
        /// e.g. "3,5" and "5" give [3, 5]. A non-numeric part makes int.Parse throw.
        /// </summary>
        private void PopulateForeignFlowNotificationUsers(EscalateDBO escalateDetails)
        {
            var divisionsRepoInObj = new DivisionsRepo(_conn);
            string joinedUsers = string.Join(",", divisionsRepoInObj.GetEscalateUserByUUID(escalateDetails.ParentUuid));
            escalateDetails.NotifierUserIds = joinedUsers
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(int.Parse)
                .ToList()
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Replaces NotificationTypeIds with the types stored for the same parent UUID, with no
        /// filtering.
        /// </summary>
        private void PopulateForeignFlowNotificationTypes(EscalateDBO escalateDetails)
        {
            var divisionsRepoInObj = new DivisionsRepo(_conn);
            escalateDetails.NotificationTypeIds = divisionsRepoInObj.GetEscalateNotificationTypeByUUID(escalateDetails.ParentUuid);
        }
    }
}

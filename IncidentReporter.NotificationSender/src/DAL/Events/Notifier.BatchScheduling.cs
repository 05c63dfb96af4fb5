/*
 * Sends push and email notifications about training batches: a batch schedule change, completion
 * of bulk batch scheduling for a TNI, and completion of attendee allocation for a TNI. Each public
 * method receives identifiers from an event, loads org-level settings (email footer, sender
 * mapping, time zone), queries repositories on the shared _conn connection, and sends through
 * AwsHelper and EmailHelper. Async repository calls are blocked on with GetAwaiter().GetResult()
 * because the methods are synchronous. Exceptions inside the try blocks are logged through
 * _exceptionLogger instead of being rethrown, so callers see no error for those steps.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using IncidentReporter.NotificationSender.Models;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using System.Text;
using System.Configuration;
using MySql.Data.MySqlClient;
using NLog;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {

        /// <summary>
        /// Only participants with a user id receive the push, and only role users chosen by org
        /// preference receive the email. If the batch or the course is not found, nothing is sent.
        /// A missing updater is shown as "System Administrator".
        /// </summary>
        public void SendBatchScheduleUpdatedNotification(string eventName, long orgId, long courseId, long batchId, long updaterId)
        {
            // A single try covers both the push and the email steps, so an exception while pushing
            // also skips every email; the wrapped exception is logged.
            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                CoursesRepo coursesRepo = new CoursesRepo(_conn);
                UsersRepo usersRepo = new UsersRepo(_conn);

                // The org may be null; the null-conditional then passes null settings to
                // GetValueFromAdditionalSettings when reading the footer.
                var org = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
                string footer = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
                // GetValueOrDefault yields the default when the org has no sender mapping, and
                // that value is passed to SendEmail as is.
                var orgEmailFromRow = organisationEmailFromMappings.GetValueOrDefault((int)orgId);

                var tzId = organisationRepo.GetTimeZoneByOrgId((int)orgId);
                // Orgs with no stored zone id fall back to "India Standard Time". An unknown id
                // makes FindSystemTimeZoneById throw, which lands in the catch.
                var tz = TimeZoneInfo.FindSystemTimeZoneById(tzId ?? "India Standard Time");

                CourseBatchesDBO batch = coursesRepo.GetBatchDetailsByBatchId((int)batchId);
                CoursesDBO course = coursesRepo.GetCourseByIdAndOrgId((int)orgId, (int)courseId);
                UserDBO updater = usersRepo.GetUserById((int)updaterId);

                // All three lookups have already run by this point; only batch and course are
                // required.
                if (batch == null || course == null) return;

                var updaterName = updater != null ? (updater.FirstName + " " + updater.LastName).Trim() : "System Administrator";
                string startDateStr = "TBD";
                // The stored value is treated as UTC: SpecifyKind relabels it without shifting it,
                // and the result is then converted to the org zone. For example, 09:00 UTC in
                // India Standard Time (UTC+5:30) prints as 02:30 PM, because the format is 12-hour
                // with AM/PM.
                if (batch.StartDate != null)
                {
                    startDateStr = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind((DateTime)batch.StartDate, DateTimeKind.Utc), tz)
                        .ToString("dd-MMM-yyyy hh:mm tt");
                }

                var baseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
                // Emails get viewLink and pushes get pushLink. Both config templates receive org,
                // course and batch ids as {0}, {1} and {2}.
                var viewLink = baseUrl + string.Format(ConfigurationManager.AppSettings["BATCH_RECORD_VIEW_LINK"], orgId, courseId, batchId);
                var pushLink = baseUrl + string.Format(ConfigurationManager.AppSettings["BATCH_RECORD_VIEW_MODE_LINK"], orgId, courseId, batchId);

                // Rows without a user id are dropped and duplicates removed, so devices are
                // fetched once per participant.
                var participantUserIds = coursesRepo.GetParticipantContactsByBatchId((int)batch.Id)
                                                    .Where(p => p.UserId != null)
                                                    .Select(p => p.UserId)
                                                    .Distinct()
                                                    .ToList();

                if (participantUserIds.Any())
                {
                    // Every returned device gets its own send, so a participant with several
                    // devices receives several pushes.
                    var batchDevices = GetTargetedUserDevices(eventName, (int)orgId, participantUserIds);

                    if (batchDevices != null && batchDevices.Any())
                    {
                        string title = "Schedule Update: " + batch.BatchName;
                        string body = $"The schedule for '{batch.BatchName}' has been updated. New Start Date: {startDateStr}. Tap for details.";

                        // One notification and one property object are built once and reused for
                        // every device.
                        NotificationDBO notification = new NotificationDBO { Description = body, LinkUrl = pushLink };
                        var pushProps = new PushNotificationProperties
                        {
                            BatchId = batchId,
                            OrganisationId = (int)orgId,
                            NotificationType = NotificationType.TRAINING_BATCH_ALLOCATION
                        };

                        foreach (var device in batchDevices)
                        {
                            AwsHelper.SendAppNotification(device, notification, title, _conn.ConnectionString, pushProps);
                        }

                        // The count is of devices attempted; the return value of
                        // SendAppNotification is not checked here.
                        LogInfo($"## Batch Update Push Notifications sent to {batchDevices.Count} devices ##", null, "SendBatchScheduleUpdatedNotification");
                    }
                }

                // The email step runs whether or not any participant or device was found above.
                TaltetorRepo taltetorRepo = new TaltetorRepo(_conn);
                int trainingRegisterModuleId = taltetorRepo.GetModuleIdByName("Training register");

                // Recipients come from role preferences, keyed by the module id found under the
                // name "Training register" and the key "BatchScheduleUpdated".
                var safetyHeadIds = coursesRepo.FetchInformToUserIdsBasedOnRolesFromPreference((int)orgId, trainingRegisterModuleId, "BatchScheduleUpdated")
                                               .GetAwaiter().GetResult();

                if (safetyHeadIds != null && safetyHeadIds.Any())
                {
                    // The ids are widened to int? because GetUserByUserIdList is called with a
                    // list of nullable ints.
                    var safetyHeadIdsNullable = safetyHeadIds.Select(id => (int?)id).ToList();
                    var safetyHeadUsers = usersRepo.GetUserByUserIdList(safetyHeadIdsNullable)
                                                   .Where(m => !string.IsNullOrWhiteSpace(m.Email)).ToList();

                    if (safetyHeadUsers.Any())
                    {
                        // Template name and subject format fall back to defaults when their config
                        // keys are absent; the subject's {0} receives the batch name.
                        string templateName = ConfigurationManager.AppSettings["TNI_BATCH_SCHEDULE_UPDATE_EMAIL_TEMPLATE"] ?? "BatchScheduleUpdatedTemplate.html";
                        string templatePath = GetOrgSpecificTemplatePath((int)orgId, templateName);

                        string subject = string.Format(ConfigurationManager.AppSettings["TNI_BATCH_SCHEDULE_UPDATE_EMAIL_SUBJECT"] ?? "Schedule Updated: {0}", batch.BatchName);

                        int emailCount = 0;
                        // Each recipient gets a separate email so the greeting can use their own
                        // name: DisplayName if set, otherwise first and last name trimmed. All
                        // other fields are the same for every recipient.
                        foreach (var user in safetyHeadUsers)
                        {
                            string managerName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
                            var emailData = new { ManagerName = managerName, UpdaterName = updaterName, CourseName = course.CourseName, BatchName = batch.BatchName, StartDate = startDateStr, ViewLink = viewLink, Footer = footer };

                            EmailHelper.SendEmail(templatePath, subject, emailData, user.Email, "", null, null, null, orgEmailFromRow);
                            // The counter counts SendEmail calls that returned; an exception
                            // mid-loop skips the remaining users and this log line.
                            emailCount++;
                        }
                        LogInfo($"## Batch Update Emails sent to {emailCount} Managers ##", null, "SendBatchScheduleUpdatedNotification");
                    }
                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(new Exception("Failed to send Batch Schedule Updated Notification via NSQ.", ex));
            }
        }

        /// <summary>
        /// Sends one combined email to the listed users after batches are scheduled for a TNI.
        /// stringUserIds is a JSON array of nullable ints, such as "[5,null,7]"; a null or empty
        /// array returns without sending.
        /// </summary>
        public void SendBatchSchedulingCompletedNotification(long orgId, string organisationName, long tniId, string tniName, long courseId, long siteId, string stringUserIds)
        {
            try
            {
                // Malformed JSON throws here and is logged by the catch below.
                var userIdsList = JsonConvert.DeserializeObject<List<int?>>(stringUserIds);
                if (userIdsList == null || !userIdsList.Any()) return;

                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                var org = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
                string footer = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");

                // These config keys have no fallbacks; a missing subject or link key makes
                // string.Format throw ArgumentNullException, which the catch logs.
                string safetyEmailTemplate = ConfigurationManager.AppSettings["TNI_BATCH_SCHEDULED_EMAIL_TEMPLATE"];
                string safetyTemplatePath = GetOrgSpecificTemplatePath((int)orgId, safetyEmailTemplate);
                string safetySubject = string.Format(ConfigurationManager.AppSettings["TNI_BATCH_SCHEDULED_EMAIL_SUBJECT"], tniName);
                // The batches link template receives site, TNI and course ids as {0}, {1} and {2}.
                string safetyViewLink = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId) + string.Format(ConfigurationManager.AppSettings["BATCHES_VIEW_LINK"], siteId, tniId, courseId);

                UsersRepo usersRepo = new UsersRepo(_conn);
                // Users with blank emails are dropped; if none remain, only an info line is
                // logged.
                var safetyHeadUsers = usersRepo.GetUserByUserIdList(userIdsList).Where(u => !string.IsNullOrWhiteSpace(u.Email)).ToList();
                var safetyHeadEmails = safetyHeadUsers.Select(u => u.Email).ToList();

                if (!safetyHeadEmails.Any())
                {
                    LogInfo("No valid email addresses found for the Safety Heads.", null, "SendBatchSchedulingCompletedNotification");
                    return;
                }

                // All addresses are joined with semicolons into one recipient string, so a single
                // message goes to everyone; three users give one string with two separators.
                string combinedToEmail = string.Join(";", safetyHeadEmails);
                var safetyData = new { TniName = tniName, OrganisationName = organisationName, ViewLink = safetyViewLink, Footer = footer };
                var orgEmailFromRow = organisationEmailFromMappings.GetValueOrDefault((int)orgId);

                EmailHelper.SendEmail(safetyTemplatePath, safetySubject, safetyData, combinedToEmail, "", null, null, null, orgEmailFromRow);
                LogInfo($"## Bulk Batch Scheduling Email Sent to {safetyHeadEmails.Count} Safety Heads ##", null, "SendBatchSchedulingCompletedNotification");
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this logs the original exception without wrapping it.
                _exceptionLogger.Error(ex);
            }
        }

        /// <summary>
        /// Role users get per-user summary emails, then every allocated participant gets one email
        /// and push covering all of their batches. The setup before the first try is not guarded,
        /// so exceptions there reach the caller. The two try blocks are independent: a failure in
        /// role emails does not stop the participant notifications.
        /// </summary>
        public void SendAttendeeAllocationCompletedNotification(string eventName, long orgId, string organisationName, long tniId, string tniName, long startTicks, long endTicks, long courseId, long siteId, string stringUserIds)
        {
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            var org = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string footer = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");

            var orgEmailFromRow = organisationEmailFromMappings.GetValueOrDefault((int)orgId);

            var tzId = organisationRepo.GetTimeZoneByOrgId((int)orgId);
            var tz = TimeZoneInfo.FindSystemTimeZoneById(tzId ?? "India Standard Time");
            string startDateStr = "TBD";
            string endDateStr = "TBD";
            // The ticks are read as UTC DateTime ticks; zero or a negative value leaves "TBD".
            // Only the date part is shown, after conversion to the org zone.
            if (startTicks > 0)
            {
                var localStart = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(startTicks, DateTimeKind.Utc), tz);
                startDateStr = localStart.ToString("dd-MMM-yyyy");
            }
            if (endTicks > 0)
            {
                var localEnd = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(endTicks, DateTimeKind.Utc), tz);
                endDateStr = localEnd.ToString("dd-MMM-yyyy");
            }

            CoursesRepo coursesRepo = new CoursesRepo(_conn);

            // Both sections below reuse these allocation rows, which carry UserId, Email, BatchId,
            // CourseName and StartDate.
            var allAllocations = coursesRepo.GetAllocatedParticipantsByTniId(tniId);

            var courseNames = allAllocations.Where(p => !string.IsNullOrWhiteSpace(p.CourseName)).Select(p => p.CourseName).Distinct().ToList();
            // Distinct non-blank course names joined with commas, or "N/A" when there are none.
            string coursesInTniStr = courseNames.Any() ? string.Join(", ", courseNames) : "N/A";

            // Counts distinct BatchId values across all rows; this number is placed in the
            // TotalParticipants field below.
            int tniBatchCount = allAllocations.Select(p => p.BatchId).Distinct().Count();

            try
            {
                string baseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
                // When the config key is absent, the fallback route places the TNI id at {0}.
                string rootViewLinkTemplate = ConfigurationManager.AppSettings["BATCH_CALENDAR_VIEW_LINK_WITH_TNI"] ?? "#/batches/list?tab=calendar&tniId={0}";
                string batchViewLink = baseUrl + string.Format(rootViewLinkTemplate, tniId);

                var roleUserIds = DeserializeUserIds(stringUserIds);
                if (roleUserIds != null && roleUserIds.Any())
                {
                    var roleUsers = new UsersRepo(_conn).GetUserByUserIdList(roleUserIds)
                                                        .Where(u => !string.IsNullOrWhiteSpace(u.Email)).ToList();

                    if (roleUsers.Any())
                    {
                        // Role users and all allocated participants are merged and deduplicated so
                        // one department query covers both, and the per-recipient counts below can
                        // look up participants' departments.
                        var allRoleUserIds = roleUsers.Where(u => u.Id.HasValue).Select(u => u.Id.Value).ToList();
                        allRoleUserIds.AddRange(allAllocations.Where(p => p.UserId.HasValue).Select(p => p.UserId.Value));
                        allRoleUserIds = allRoleUserIds.Distinct().ToList();

                        var userDepartmentsMap = coursesRepo.GetDepartmentNamesByUserIdsAsync(allRoleUserIds, (int)orgId).GetAwaiter().GetResult();

                        string templateName = ConfigurationManager.AppSettings["TNI_ATTENDEE_ALLOCATION_EMAIL_TEMPLATE"];
                        string templatePath = GetOrgSpecificTemplatePath((int)orgId, templateName);
                        // The template and subject keys have no fallbacks here; a missing subject
                        // key throws and is logged by the catch.
                        string subject = string.Format(ConfigurationManager.AppSettings["TNI_ATTENDEE_ALLOCATION_EMAIL_SUBJECT"], tniName);

                        int emailCount = 0;
                        foreach (var user in roleUsers)
                        {
                            string targetName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();

                            List<string> hodDepts;
                            // TryGetValue leaves hodDepts null when the user has no departments,
                            // which gives "N/A" and a count of zero.
                            userDepartmentsMap.TryGetValue(user.Id.Value, out hodDepts);

                            string hodDepartmentsStr = (hodDepts != null && hodDepts.Any()) ? string.Join(", ", hodDepts) : "N/A";

                            int hodDeptBatchCount = 0;
                            // Counts distinct allocated participants who share at least one
                            // department with the recipient. Suppose the recipient has {A},
                            // participant 1 has {A,B} and appears in two batches, and participant
                            // 2 has {C}. The result is 1.
                            if (hodDepts != null && hodDepts.Any())
                            {
                                hodDeptBatchCount = allAllocations
                                    .Where(p => p.UserId.HasValue &&
                                                userDepartmentsMap.ContainsKey(p.UserId.Value) &&
                                                userDepartmentsMap[p.UserId.Value].Intersect(hodDepts).Any())
                                    .Select(p => p.UserId.Value).Distinct().Count();
                            }

                            // BatchSize carries the department participant count computed above,
                            // and TotalParticipants carries the TNI batch count.
                            var roleData = new
                            {
                                UserName = targetName,
                                TniName = tniName,
                                OrganisationName = organisationName,
                                StartDate = startDateStr,
                                EndDate = endDateStr,
                                CourseName = coursesInTniStr,
                                TotalParticipants = tniBatchCount.ToString(),
                                DepartmentCourseNames = hodDepartmentsStr,
                                BatchSize = hodDeptBatchCount.ToString(),
                                ViewLink = batchViewLink,
                                Footer = footer
                            };
                            EmailHelper.SendEmail(templatePath, subject, roleData, user.Email, "", null, null, null, orgEmailFromRow);
                            emailCount++;
                        }
                        LogInfo($"## Allocation Emails Sent to {emailCount} Role Users ##", null, "SendAttendeeAllocationCompletedNotification");
                    }
                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(new Exception("Failed to send Role User emails for TNI Allocation.", ex));
            }

            try
            {
                // Rows are grouped by the UserId and Email pair, so one user whose rows carry
                // different emails forms separate groups and gets separate messages.
                if (allAllocations.Any())
                {
                    LogInfo("Starting Execution for grouped participant notifications.", null, "SendAttendeeAllocationCompletedNotification");
                    var userGroups = allAllocations
                        .Where(p => p.UserId.HasValue)
                        .GroupBy(p => new { p.UserId, p.Email })
                        .ToList();

                    var participantUserIds = userGroups.Select(g => g.Key.UserId).ToList();
                    // Devices are fetched once for all participants and then filtered per user in
                    // memory below.
                    var allDevices = GetTargetedUserDevices(eventName, (int)orgId, participantUserIds);

                    // The template key has no fallback, while both subject formats do; each
                    // format's {0} receives the TNI name.
                    string partAllSubject = ConfigurationManager.AppSettings["TNI_PARTICIPANT_ALLOCATION_EMAIL_TEMPLATE"];
                    string partEmailTemplatePath = GetOrgSpecificTemplatePath((int)orgId, partAllSubject);
                    string partEmailSubject = ConfigurationManager.AppSettings["TNI_PARTICIPANT_ALLOCATION_EMAIL_SUBJECT"] ?? "Training Assigned: {0}";
                    string partPushSubject = ConfigurationManager.AppSettings["TNI_PARTICIPANT_ALLOCATION_PUSH_SUBJECT"] ?? "New Training: {0}";
                    string notifSubjectStr = string.Format(partEmailSubject, tniName);
                    string notifSubjectStrForPush = string.Format(partPushSubject, tniName);
                    // The participant batch list path is appended to the base URL without any
                    // formatting.
                    string notifPortalLink = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId) + ConfigurationManager.AppSettings["PARTICIPANT_BATCH_LIST"];

                    foreach (var group in userGroups)
                    {
                        int userId = group.Key.UserId.Value;
                        string email = group.Key.Email;
                        List<AllocatedParticipantDto> userBatches = group.ToList();
                        // This counts every row in the group, so repeated courses are counted and
                        // listed again in courseListStr.
                        int uniqueTrainingCount = userBatches.Count;
                        string courseListStr = string.Join(", ", userBatches.Select(a => a.CourseName));

                        // A participant without an email is skipped for email but can still
                        // receive a push.
                        if (!string.IsNullOrWhiteSpace(email))
                        {
                            StringBuilder emailListBuilder = new StringBuilder("<ul>");
                            foreach (var batch in userBatches)
                            {
                                // Each row's StartDate is relabelled as UTC and converted to the
                                // org zone, then printed with a 12-hour time.
                                var localStartDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(batch.StartDate, DateTimeKind.Utc), tz);

                                emailListBuilder.Append($"<li><b>{batch.CourseName}</b> starting on {localStartDate.ToString("dd-MMM-yyyy hh:mm tt")}</li>");
                            }
                            emailListBuilder.Append("</ul>");

                            var emailData = new { TniName = tniName, OrganisationName = organisationName, AssignedBatchList = emailListBuilder.ToString(), PortalLink = notifPortalLink, Footer = footer };
                            EmailHelper.SendEmail(partEmailTemplatePath, notifSubjectStr, emailData, email, "", null, null, null, orgEmailFromRow);
                        }

                        var participantDevices = allDevices.Where(d => d.UserId == userId).ToList();

                        if (participantDevices.Any())
                        {
                            // One row gives the singular message, for example "for Safety Basics".
                            // Three rows give "allocated to 3 new training courses including" plus
                            // the first row's course name.
                            string pushBody = uniqueTrainingCount == 1
                                ? $"You have been allocated to a training batch for {courseListStr}. Tap to view."
                                : $"You have been allocated to {uniqueTrainingCount} new training courses including {userBatches.First().CourseName}. Tap to view your schedule.";

                            NotificationDBO notification = new NotificationDBO { Description = pushBody, LinkUrl = notifPortalLink };
                            var pushProps = new PushNotificationProperties { OrganisationId = (int)orgId, NotificationType = NotificationType.TRAINING_BATCH_ALLOCATION };

                            foreach (var device in participantDevices)
                            {
                                // A failed push is logged per device and the loop continues with
                                // the remaining devices and users.
                                bool pushSuccess = AwsHelper.SendAppNotification(device, notification, notifSubjectStrForPush, _conn.ConnectionString, pushProps);
                                if (!pushSuccess)
                                {
                                    LogInfo($"# Push failed for UserId: {userId} #", null, "SendAttendeeAllocationCompletedNotification");
                                }
                            }
                        }
                    }
                    // Reports the number of user groups processed, not the number of emails or
                    // pushes actually sent.
                    LogInfo($"## Grouped Notifications processed for {userGroups.Count} Unique Participants ##", null, "SendAttendeeAllocationCompletedNotification");
                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(new Exception("Failed to send grouped Participant notifications for TNI Allocation.", ex));
            }
        }
    }
}

/*
 * Sends training-related notifications for one organisation: emails when training batches are
 * frozen, push notifications when a batch schedule is accepted, and emails when a TNI is created,
 * updated or has nominations submitted. Each method receives its ids as a JSON array string and
 * returns early when that array is null or empty. It then builds repositories over the shared
 * _conn, resolves an org-specific template path and a portal link made from the base URL plus a
 * configured path, and sends through EmailHelper or AwsHelper with the org's sender details from
 * organisationEmailFromMappings. Each method body sits in a try/catch, so failures are logged
 * through _exceptionLogger rather than thrown to the caller.
 */
using IncidentReporter.DAL;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using MySql.Data.MySqlClient;
using System.Configuration;
using System.Data;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Sends emails in two independent passes over the same participant list. The first pass
        /// sends one email per departmental role user, counting only participants in that user's
        /// departments. The second sends one summary email to role-based recipients configured in
        /// the organisation's PageFlags.
        /// </summary>
        public void SendBatchesFrozenNotification(string eventName, long orgId, string stringBatchIds)
        {
            try
            {
                // stringBatchIds must be a JSON array of integers such as "[12,15]". Malformed
                // JSON throws and is logged by the catch at the end of the method.
                var batchIds = JsonConvert.DeserializeObject<List<int>>(stringBatchIds);
                if (batchIds == null || !batchIds.Any()) return;

                var usersRepo = new UsersRepo(_conn);
                var orgRepo = new OrganisationRepo(_conn);
                // Blocks on the async lookup. If the org is not found, the name falls back to a
                // generic phrase and the footer lookup receives null settings.
                var orgDetails = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
                string organisationName = orgDetails?.OrganisationName ?? "your organisation";
                string footerNote = GetValueFromAdditionalSettings(orgDetails?.AdditionalSettings, "emailFooter");

                // Fetch organization specific email from dict
                var fromdetails = organisationEmailFromMappings.GetValueOrDefault((int)orgId);

                var repo = new CoursesRepo(_conn);
                // This list feeds both the earliest start date below and every people count, so it
                // covers all the given batches together.
                var participants = repo.GetParticipantsByBatchIds(batchIds, (int)orgId);

                // With no participants, neither the departmental pass nor the summary pass runs.
                if (!participants.Any())
                {
                    PelrivoHelper.LogInfo("No participants found in the frozen batches. Skipping notifications.", null, "SendBatchesFrozenNotification");
                    return;
                }

                // Convert the earliest start date from UTC to the organisation's time zone
                var timezone = orgRepo.GetTimeZoneByOrgId((int)orgId);
                // Uses "India Standard Time" when the org has no zone set. An id the host does not
                // know makes FindSystemTimeZoneById throw, which ends the method through the
                // catch.
                var orgTz = TimeZoneInfo.FindSystemTimeZoneById(timezone ?? "India Standard Time");
                // The earliest participant StartDate is treated as UTC whatever Kind it was stored
                // with. For example, 20:00 UTC on the last day of a month, in a zone 5.5 hours
                // ahead, becomes 01:30 on the 1st, so both monthYear and calendarDateStr move to
                // the next month.
                var minStartDateUtc = DateTime.SpecifyKind(participants.Min(p => p.StartDate), DateTimeKind.Utc);
                var minStartDateOrgTz = TimeZoneInfo.ConvertTimeFromUtc(minStartDateUtc, orgTz);
                // "MMMM yyyy" gives the full month name and year, formatted with the current
                // thread culture.
                string monthYear = TimeZoneInfo.ConvertTimeFromUtc(minStartDateUtc, orgTz).ToString("MMMM yyyy");
                string calendarDateStr = minStartDateOrgTz.ToString("yyyy-MM-dd"); // Format calendar view query source parameter
                // This is the number of ids received, not the number of batches that had
                // participants.
                int batchesCount = batchIds.Count;

                // Construct dynamic portal calendar deep link string
                string portalBaseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
                // The configured format must contain {0}, which receives the yyyy-MM-dd date so
                // the calendar opens on the earliest start.
                string calendarLinkFormat = ConfigurationManager.AppSettings["BATCH_CALENDAR_VIEW_LINK"] ?? "#/batches/list?tab=calendar&calendarDate={0}";
                string calendarRedirectLink = portalBaseUrl + string.Format(calendarLinkFormat, calendarDateStr);

                // 1. DETAILED DEPARTMENTAL EMAILS (Department Roles: HOD, Dept Safety Officer etc.)
                string subjectD = "Training Calendar Frozen - " + monthYear;
                // The template key comes from configuration with a file-name default, and is then
                // resolved to the org's own template path.
                string templateKeyD = ConfigurationManager.AppSettings["BATCHES_FROZEN_EMAIL_TEMPLATE"] ?? "BatchesFrozenTemplate.html";
                string templatePathD = GetOrgSpecificTemplatePath((int)orgId, templateKeyD);

                // The module id is looked up by name. It is reused later to pick the matching
                // PageFlags entry for the summary pass.
                int trainingRegisterModuleId = new TaltetorRepo(_conn).GetModuleIdByName("Training register");
                // Returns the ids of users whose roles are set in preferences to be informed of
                // the "BatchesFrozen" event for this module.
                var departmentalUserIds = repo.FetchInformToUserIdsBasedOnRolesFromPreference((int)orgId, trainingRegisterModuleId, "BatchesFrozen").GetAwaiter().GetResult();

                if (departmentalUserIds != null && departmentalUserIds.Any())
                {
                    // Fetch user details
                    var users = usersRepo.GetUserByUserIdList(departmentalUserIds.Cast<int?>().ToList())
                        .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                        .ToList();

                    if (users.Any())
                    {
                        // Recipient ids and participant ids are merged and deduplicated so that a
                        // single department lookup covers both sides of the comparison below.
                        var userIdsForTracking = users.Where(u => u.Id.HasValue).Select(u => u.Id.Value).ToList();
                        userIdsForTracking.AddRange(participants.Where(p => p.UserId.HasValue).Select(p => p.UserId.Value));
                        userIdsForTracking = userIdsForTracking.Distinct().ToList();

                        // Maps each user id to that user's department names.
                        var userDepartmentsMap = repo.GetDepartmentNamesByUserIdsAsync(userIdsForTracking, (int)orgId).GetAwaiter().GetResult();

                        int sentCountD = 0;
                        foreach (var user in users)
                        {
                            // Prefers DisplayName. Otherwise it joins first and last names and
                            // trims them, so a missing last name leaves no trailing space.
                            string displayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();

                            // Determine which departments this specific HOD manages
                            List<string> hodDepts;
                            // When the user has no entry in the map, hodDepts stays null. deptName
                            // then becomes "N/A" and peopleCount stays 0, so that user gets no
                            // email.
                            userDepartmentsMap.TryGetValue(user.Id.Value, out hodDepts);
                            string deptName = (hodDepts != null && hodDepts.Any()) ? string.Join(", ", hodDepts) : "N/A";

                            // Count personnel scheduled in this user's departments
                            int peopleCount = 0;
                            if (hodDepts != null && hodDepts.Any())
                            {
                                // Counts distinct participants who share at least one department
                                // name with the recipient. For example, a recipient in Welding and
                                // Stores, with participant 7 (Welding) in two batches, 9 (Stores)
                                // and 11 (Paint), gets 2. Participants missing from the map are
                                // skipped.
                                peopleCount = participants
                                    .Where(p => p.UserId.HasValue && userDepartmentsMap.ContainsKey(p.UserId.Value) &&
                                                userDepartmentsMap[p.UserId.Value].Intersect(hodDepts).Any())
                                    .Select(p => p.UserId.Value)
                                    .Distinct()
                                    .Count();
                            }

                            if (peopleCount > 0) // Only send if this HOD has employees impacted!
                            {
                                // The property names are the template's placeholder names. Every
                                // value is passed as a string.
                                var emailData = new
                                {
                                    recipientName = displayName,
                                    organisationName = organisationName,
                                    monthYear = monthYear,
                                    batchesCount = batchesCount.ToString(),
                                    departmentName = deptName,
                                    peopleCount = peopleCount.ToString(),
                                    calendarRedirectLink = calendarRedirectLink,
                                    footerNote = footerNote
                                };
                                // Each qualifying user gets a personal email with no CC.
                                EmailHelper.SendEmail(templatePathD, subjectD, emailData, user.Email, "", null, null, null, fromdetails);
                                sentCountD++;
                            }
                        }
                        // Logs only the emails actually sent, which can be fewer than the users
                        // fetched.
                        PelrivoHelper.LogInfo($"## Frozen Batches Emails Sent to {sentCountD} Departmental Role Users ##", null, "SendBatchesFrozenNotification");
                    }
                }

                // 2. SUMMARY EMAILS (Global Top Management)
                var orgPrefs = orgRepo.GetOrganisationPreferences((int)orgId).GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(orgPrefs?.PageFlags))
                {
                    var flagList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPrefs.PageFlags);
                    // PageFlags is a JSON array of objects; the entry whose mimetoModuleId matches
                    // the Training register module holds the summary recipient role lists. Without
                    // that entry no summary email is sent.
                    var trainingModuleFlag = flagList.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == trainingRegisterModuleId);

                    if (trainingModuleFlag != null)
                    {
                        List<int> globalToRoleIds = new List<int>();
                        List<int> globalCcRoleIds = new List<int>();

                        // Each role list is stored as a nested JSON array. Newtonsoft reads it as
                        // a token whose ToString gives JSON text, which is then parsed into ints.
                        // A missing key leaves the list empty.
                        if (trainingModuleFlag.ContainsKey("BatchesFrozenGlobalToRoleIds"))
                        {
                            globalToRoleIds = JsonConvert.DeserializeObject<List<int>>(trainingModuleFlag["BatchesFrozenGlobalToRoleIds"].ToString());
                        }
                        if (trainingModuleFlag.ContainsKey("BatchesFrozenGlobalCcRoleIds"))
                        {
                            globalCcRoleIds = JsonConvert.DeserializeObject<List<int>>(trainingModuleFlag["BatchesFrozenGlobalCcRoleIds"].ToString());
                        }

                        List<string> globalToEmails = new List<string>();
                        List<string> globalCcEmails = new List<string>();

                        if (globalToRoleIds.Any())
                        {
                            // Resolves the email addresses of users who hold any of the listed
                            // roles in this org.
                            globalToEmails = usersRepo.GetUserEmailsByMimetoRoleIds((int)orgId, globalToRoleIds);
                        }
                        if (globalCcRoleIds.Any())
                        {
                            globalCcEmails = usersRepo.GetUserEmailsByMimetoRoleIds((int)orgId, globalCcRoleIds);
                        }

                        // A summary is sent only when there is at least one To address. CC
                        // recipients alone do not trigger it.
                        if (globalToEmails.Any())
                        {
                            string subjectS = "Training Calendar Frozen - " + monthYear;
                            string templateKeyS = ConfigurationManager.AppSettings["BATCHES_FROZEN_EMAIL_TEMPLATE"] ?? "BatchesFrozenTemplate.html";
                            string templatePathS = GetOrgSpecificTemplatePath((int)orgId, templateKeyS);

                            // Addresses are joined with semicolons. An empty CC list produces an
                            // empty string.
                            string toEmailStr = string.Join(";", globalToEmails);
                            string ccEmailStr = string.Join(";", globalCcEmails);

                            string recipientName = "Team";
                            string departmentNameSummary = "All Departments";

                            // Calculate total distinct scheduled participants for executive summary counts
                            int totalPeopleCount = participants.Where(p => p.UserId.HasValue).Select(p => p.UserId.Value).Distinct().Count();
                            string peopleCountStr = totalPeopleCount.ToString();

                            var emailDataSummary = new
                            {
                                recipientName = recipientName,
                                organisationName = organisationName,
                                monthYear = monthYear,
                                batchesCount = batchesCount.ToString(),
                                departmentName = departmentNameSummary,
                                peopleCount = peopleCountStr,
                                calendarRedirectLink = calendarRedirectLink,
                                footerNote = footerNote
                            };
                            // A single email goes to all summary recipients at once.
                            EmailHelper.SendEmail(templatePathS, subjectS, emailDataSummary, toEmailStr, ccEmailStr, null, null, null, fromdetails);
                            PelrivoHelper.LogInfo($"## Frozen Batches Global Executive Summary Sent. TO: {globalToEmails.Count} users, CC: {globalCcEmails.Count} users ##", null, "SendBatchesFrozenNotification");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps and logs any failure. Emails sent before the failure are not undone, so a
                // rerun can send duplicates to earlier recipients.
                _exceptionLogger.Error(new Exception("Failed to send Batches Frozen notification.", ex));
            }
        }

        /// <summary>
        /// Sends a push notification to every device of the given participants once a batch
        /// schedule is accepted.
        /// </summary>
        public void SendScheduleAcceptedNotification(string eventName, long orgId, long batchId, string stringParticipantIds)
        {
            try
            {
                // Expects a JSON array of nullable ints, and null entries are allowed. A null or
                // empty array ends the method.
                var participantIds = JsonConvert.DeserializeObject<List<int?>>(stringParticipantIds);
                if (participantIds == null || !participantIds.Any()) return;

                // 1. Fetch Batch Details from DB
                var repo = new CoursesRepo(_conn);
                var batchDetails = repo.GetBatchDetailsByBatchId((int)batchId);
                // An unknown batch id ends the method without logging anything.
                if (batchDetails == null) return;

                string monthYear = "upcoming";
                // DateTime.MinValue stands for an unset start date. In that case "upcoming" stays
                // in place, and the body reads "confirmed for upcoming".
                if (batchDetails.StartDate != DateTime.MinValue)
                {
                    var orgRepo = new OrganisationRepo(_conn);
                    var timezone = orgRepo.GetTimeZoneByOrgId((int)orgId);
                    var orgTz = TimeZoneInfo.FindSystemTimeZoneById(timezone ?? "India Standard Time");
                    var startDateUtc = DateTime.SpecifyKind(batchDetails.StartDate, DateTimeKind.Utc);
                    monthYear = TimeZoneInfo.ConvertTimeFromUtc(startDateUtc, orgTz).ToString("MMMM yyyy");
                }

                // 2. Resolve the participants' user devices
                var targetUserDevices = GetTargetedUserDevices(eventName, (int)orgId, participantIds);
                if (!targetUserDevices.Any())
                {
                    PelrivoHelper.LogInfo($"No devices found for participants in batch {batchId}. Skipping pushes.", null, "SendScheduleAcceptedNotification");
                    return;
                }

                string notificationSubject = ConfigurationManager.AppSettings["BATCH_SCHEDULE_ACCEPTED_PUSH_SUBJECT"] ?? "Training Schedule Confirmed";
                // The configured body format receives monthYear as {0}.
                string notificationDescription = string.Format(ConfigurationManager.AppSettings["BATCH_SCHEDULE_ACCEPTED_PUSH_BODY"] ?? "Your training schedule has been confirmed for {0}. Tap to view your upcoming course details.", monthYear);

                // The format takes org id, course id and batch id as {0}, {1} and {2}. This key
                // has no default, so a missing setting makes string.Format throw, which the catch
                // logs.
                string batchLinkUrl = string.Format(ConfigurationManager.AppSettings["BATCH_RECORD_VIEW_MODE_LINK"], orgId, batchDetails.CourseId, batchId);
                string portalBaseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
                string linkUrl = portalBaseUrl + batchLinkUrl;

                // The same notification object and properties are reused for every device.
                var notificationObj = new NotificationDBO
                {
                    Description = notificationDescription,
                    LinkUrl = linkUrl
                };

                var notificationProps = new PushNotificationProperties
                {
                    OrganisationId = (int)orgId,
                    NotificationType = NotificationType.TRAINING_BATCH_ALLOCATION
                };

                int sentDeviceCount = 0;
                foreach (var device in targetUserDevices)
                {
                    // The counter is incremented after each call without checking a result, so it
                    // counts attempts.
                    AwsHelper.SendAppNotification(device, notificationObj, notificationSubject, _conn.ConnectionString, notificationProps);
                    sentDeviceCount++;
                }

                // The device count and participant count can differ, because a participant may
                // have several devices or none.
                PelrivoHelper.LogInfo($"## Schedule Accepted Push Notifications sent to {sentDeviceCount} devices for {participantIds.Count} participants ##", null, "SendScheduleAcceptedNotification");
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(new Exception("Failed to send Schedule Accepted push notifications.", ex));
            }
        }

        /// <summary>
        /// Emails the given users a link to the nomination page of a newly created TNI.
        /// </summary>
        public void SendTniCreatedNotification(
            long orgId,
            string organisationName,
            long tniId,
            string tniName,
            string stringUserIds)
        {
            try
            {
                // stringUserIds must be a JSON array of user ids. A null or empty result sends
                // nothing.
                var userIdList = JsonConvert.DeserializeObject<List<int?>>(stringUserIds);
                if (userIdList == null || !userIdList.Any()) return;

                var orgRepo = new OrganisationRepo(_conn);
                var orgDetails = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
                string footerNote = GetValueFromAdditionalSettings(orgDetails?.AdditionalSettings, "emailFooter");

                const string templateKey = "TNI_CREATED_EMAIL_TEMPLATE";
                // The template file name is read from appSettings with no default, then resolved
                // per org.
                string defaultTemplate = ConfigurationManager.AppSettings[templateKey];
                string templatePath = GetOrgSpecificTemplatePath((int)orgId, defaultTemplate);

                // The configured subject receives the TNI name as {0}.
                string subject = string.Format(ConfigurationManager.AppSettings["TNI_CREATED_EMAIL_SUBJECT"] ?? "Action Required: Nominations Open for TNI - {0}", tniName);

                string portalBaseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
                // The NOMINATION_PAGE_LINK format receives the TNI id as {0}. That key has no
                // default either.
                string linkPath = string.Format(ConfigurationManager.AppSettings["NOMINATION_PAGE_LINK"], tniId);
                string nominationLink = portalBaseUrl + linkPath;

                // 1. Fetch matching users instantly from the DB
                var userRepo = new UsersRepo(_conn);
                var userDetails = userRepo.GetUserByUserIdList(userIdList);

                // 2. Map to email strings and remove potential null/empty emails or duplicates
                var emailList = userDetails
                    .Where(u => u != null && !string.IsNullOrWhiteSpace(u.Email))
                    .Select(u => u.Email)
                    .Distinct()
                    .ToList();

                // All configuration and link work above has already run by this point, but nothing
                // is sent when no user has an address.
                if (!emailList.Any())
                {
                    PelrivoHelper.LogInfo("No valid email addresses found for the configured preferred users.", null, "SendTniCreatedNotification");
                    return;
                }

                // All recipients share one To field, so a single email is sent.
                string toEmailsStr = string.Join(";", emailList);
                var emailData = new
                {
                    tniName = tniName,
                    organisationName = organisationName,
                    nominationLink = nominationLink,
                    footerNote = footerNote
                };

                // 3. Send the email
                var fromdetails = organisationEmailFromMappings.GetValueOrDefault((int)orgId);

                // Passes an empty CC. The sender details may be null when the org has no mapping.
                EmailHelper.SendEmail(templatePath, subject, emailData, toEmailsStr, "", null, null, null, fromdetails);
                PelrivoHelper.LogInfo($"## Bulk TNI Initiation Notification Email Sent to {emailList.Count} Preferred Workflow Users ##", null, "SendTniCreatedNotification");
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(new Exception("Failed to send TNI Creation Notification via background worker process.", ex));
            }
        }

        /// <summary>
        /// Sends the same nomination-page link as the created notice, with the update template and
        /// subject. Template and link values are read only when at least one address exists.
        /// </summary>
        public void SendTniUpdatedNotification(
            long orgId,
            string organisationName,
            long tniId,
            string tniName,
            string stringUserIds)
        {
            try
            {
                var userIdList = JsonConvert.DeserializeObject<List<int?>>(stringUserIds);
                if (userIdList == null || !userIdList.Any()) return;

                var orgRepo = new OrganisationRepo(_conn);
                var orgDetails = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
                string footerNote = GetValueFromAdditionalSettings(orgDetails?.AdditionalSettings, "emailFooter");

                var userRepo = new UsersRepo(_conn);
                var userDetails = userRepo.GetUserByUserIdList(userIdList);

                var emailList = userDetails
                    .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                    .Select(u => u.Email)
                    .Distinct()
                    .ToList();

                // With no addresses the method ends without logging.
                if (emailList.Any())
                {
                    const string templateKey = "TNI_UPDATED_EMAIL_TEMPLATE";
                    string defaultTemplate = ConfigurationManager.AppSettings[templateKey];
                    string templatePath = GetOrgSpecificTemplatePath((int)orgId, defaultTemplate);

                    // The configured subject receives the TNI name as {0}.
                    string subject = string.Format(ConfigurationManager.AppSettings["TNI_UPDATED_EMAIL_SUBJECT"] ?? "Notice: Training Program Updated ({0})", tniName);

                    string portalBaseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
                    string linkPath = string.Format(ConfigurationManager.AppSettings["NOMINATION_PAGE_LINK"], tniId);
                    string nominationLink = portalBaseUrl + linkPath;

                    var emailData = new
                    {
                        tniName = tniName,
                        organisationName = organisationName,
                        nominationLink = nominationLink,
                        footerNote = footerNote
                    };

                    string toEmailsStr = string.Join(";", emailList);
                    var fromdetails = organisationEmailFromMappings.GetValueOrDefault((int)orgId);

                    // Sends one email to all recipients together.
                    EmailHelper.SendEmail(templatePath, subject, emailData, toEmailsStr, "", null, null, null, fromdetails);
                    PelrivoHelper.LogInfo($"## TNI Updated Email Sent to {emailList.Count} Managers ##", null, "SendTniUpdatedNotification");
                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(new Exception("Failed to send TNI Updated Notification via NSQ.", ex));
            }
        }

        /// <summary>
        /// Emails the given users a link to a submitted nomination record, naming the user who
        /// submitted it.
        /// </summary>
        public void SendNominationsSubmittedNotification(
            long orgId,
            long tniId,
            string tniName,
            long nominationId,
            long submittedById,
            string stringUserIds)
        {
            try
            {
                // Expects a JSON array of nullable user ids. A null or empty result sends nothing.
                var userIdList = JsonConvert.DeserializeObject<List<int?>>(stringUserIds);
                if (userIdList == null || !userIdList.Any()) return;

                var orgRepo = new OrganisationRepo(_conn);
                var orgDetails = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
                string footerNote = GetValueFromAdditionalSettings(orgDetails?.AdditionalSettings, "emailFooter");

                var userRepo = new UsersRepo(_conn);
                // The submitter's name is built from first and last name only. It falls back to "A
                // Department Head" when no user is found.
                var submittedUser = userRepo.GetUserById((int)submittedById);
                string submittedByName = submittedUser != null ? (submittedUser.FirstName + " " + submittedUser.LastName).Trim() : "A Department Head";

                var userDetails = userRepo.GetUserByUserIdList(userIdList);

                var emailList = userDetails
                    .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                    .Select(u => u.Email)
                    .Distinct()
                    .ToList();

                // Returns silently when no recipient has an address.
                if (!emailList.Any()) return;

                const string templateKey = "NOMINATIONS_SUBMITTED_EMAIL_TEMPLATE";
                string defaultTemplate = ConfigurationManager.AppSettings[templateKey];
                string templatePath = GetOrgSpecificTemplatePath((int)orgId, defaultTemplate);

                // The configured subject receives the TNI name as {0}.
                string subject = string.Format(ConfigurationManager.AppSettings["NOMINATIONS_SUBMITTED_EMAIL_SUBJECT"] ?? "Review Required: Nominations Submitted for {0}", tniName);

                string portalBaseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
                // NOMINATION_RECORD_VIEW_LINK receives the nomination id as {0}, so the link opens
                // the specific record rather than the TNI page.
                string linkPath = string.Format(ConfigurationManager.AppSettings["NOMINATION_RECORD_VIEW_LINK"], nominationId);
                string recordLink = portalBaseUrl + linkPath;

                // The organisation name comes from the org lookup rather than a parameter, and is
                // null when the org is not found.
                var emailData = new
                {
                    tniName = tniName,
                    organisationName = orgDetails?.OrganisationName,
                    submittedByName = submittedByName,
                    recordLink = recordLink,
                    footerNote = footerNote
                };

                string toEmailsStr = string.Join(";", emailList);
                var fromdetails = organisationEmailFromMappings.GetValueOrDefault((int)orgId);

                // Sends one email to all recipients, with an empty CC.
                EmailHelper.SendEmail(templatePath, subject, emailData, toEmailsStr, "", null, null, null, fromdetails);
                PelrivoHelper.LogInfo($"## Bulk Nominations Submitted Email Sent to {emailList.Count} Safety Officers ##", null, "SendNominationsSubmittedNotification");
            }
            catch (Exception ex)
            {
                // Wraps and logs any failure, including a missing template or link setting.
                _exceptionLogger.Error(new Exception("Failed to send Nominations Submitted Notification via background worker.", ex));
            }
        }
    }
}

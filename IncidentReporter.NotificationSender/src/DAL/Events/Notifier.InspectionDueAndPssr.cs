/*
 * Sends notifications about work permit approvals, inspection due dates and creation reminders,
 * and PSSR assignments by email, WhatsApp and app push notification. Work permit approvers go
 * through ProcessApproverNotifications, which fills the caller's emailedUsers list and
 * templateContent dictionary with each successful email; SaveModuleNotifications then stores them,
 * so it must run after the approver loop. The two inspection methods read JSON that maps a user id
 * to a list of inspections, look each user up, and send one message per inspection. PSSR
 * assignment narrows user ids to active users of the organisation, emails and WhatsApps each one,
 * records each sent email, and then pushes to the users' devices.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.DAL.Events;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// A null or empty approver list sends nothing, and null entries in the list are skipped.
        /// Each approver gets an email and then a WhatsApp message. The WhatsApp attempt does not
        /// depend on whether the email was sent. TrackEmailNotification adds to emailedUsers and
        /// templateContent in place, so the caller reads the results from its own collections
        /// afterwards.
        /// </summary>
        private void ProcessApproverNotifications(List<UserDBO> approversInfo, WorkPermitNotificationContext context, List<int> emailedUsers, Dictionary<int, string> templateContent)
        {
            if (approversInfo == null || !approversInfo.Any())
            {
                return;
            }

            foreach (var approver in approversInfo)
            {
                if (approver == null)
                {
                    continue;
                }

                var displayName = BuildDisplayName(approver);
                SendEmailToApprover(approver, displayName, context, emailedUsers, templateContent);
                SendWhatsAppToApprover(approver, displayName, context);
            }
        }

        /// <summary>
        /// Uses DisplayName first, then first and last name, then the literal "User". A
        /// whitespace-only DisplayName counts as missing.
        /// </summary>
        private static string BuildDisplayName(UserDBO user)
        {
            if (!string.IsNullOrWhiteSpace(user.DisplayName))
            {
                return user.DisplayName;
            }

            var hasFirstName = !string.IsNullOrWhiteSpace(user.FirstName);
            var hasLastName = !string.IsNullOrWhiteSpace(user.LastName);
            if (!hasFirstName && !hasLastName)
            {
                return "User";
            }

            // Concatenating a null name gives an empty string, and Trim removes the unused
            // separator space. For example, FirstName "Ana" with LastName null gives "Ana " and
            // then "Ana".
            return (user.FirstName + " " + user.LastName).Trim();
        }

        /// <summary>
        /// The same argument object goes to both the email and the WhatsApp sender, so both
        /// channels receive identical fields.
        /// </summary>
        private object BuildNotificationArgs(string displayName, WorkPermitNotificationContext context)
        {
            return new
            {
                DisplayName = displayName,
                WorkPermitUid = context.WorkPermitUid,
                SiteName = context.SiteName,
                OrganisationName = context.OrganisationName,
                CreatedByUserName = context.CreatedByUserName,
                Link = context.Link,
                EmailFooter = context.EmailFooter
            };
        }

        /// <summary>
        /// Nothing is sent when the user or context is null, or when the user has no non-blank
        /// email address.
        /// </summary>
        private void SendEmailToApprover(
            UserDBO user,
            string displayName,
            WorkPermitNotificationContext context,
            List<int> emailedUsers,
            Dictionary<int, string> templateContent)
        {
            if (user == null || context == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(user.Email))
            {
                return;
            }

            var notificationArgs = BuildNotificationArgs(displayName, context);
            _objLogger.Info("Sending WorkPermit creation email to: " + user.Email);
            // The sender address is looked up by organisation id in organisationEmailFromMappings.
            // When an organisation has no entry, GetValueOrDefault yields the default value.
            var response = EmailHelper.SendEmail(
                ConfigurationManager.AppSettings["WORK_PERMIT_REASSIGN_EMAIL_TEMPLATE"],
                ConfigurationManager.AppSettings["WORK_PERMIT_CREATE_EMAIL_SUBJECT"],
                notificationArgs,
                user.Email,
                "",
                null,
                null,
                null,
                organisationEmailFromMappings.GetValueOrDefault((int)context.OrgId));

            // Only this call feeds the caller's tracking collections. The WhatsApp path records
            // nothing.
            TrackEmailNotification(user, response, emailedUsers, templateContent);
        }

        /// <summary>
        /// Only a response with isSent true counts, and only for a user with an id. List.Add does
        /// not deduplicate, so an approver listed twice is added twice. Blank template content
        /// leaves no dictionary entry, and the indexer overwrites any earlier entry, so the last
        /// content for a user is kept.
        /// </summary>
        private static void TrackEmailNotification(
            UserDBO user,
            ResponseDBO response,
            List<int> emailedUsers,
            Dictionary<int, string> templateContent)
        {
            if (response == null || !response.isSent)
            {
                return;
            }

            if (!user.Id.HasValue)
            {
                return;
            }

            var userId = user.Id.Value;
            emailedUsers.Add(userId);
            if (!string.IsNullOrWhiteSpace(response.TemplateContent))
            {
                templateContent[userId] = response.TemplateContent;
            }
        }

        /// <summary>
        /// Returns without sending when the user has no usable WhatsApp or mobile number.
        /// </summary>
        private void SendWhatsAppToApprover(UserDBO user, string displayName, WorkPermitNotificationContext context)
        {
            if (user == null || context == null)
            {
                return;
            }

            var mobileNumber = BuildMobileNumber(user);
            if (string.IsNullOrWhiteSpace(mobileNumber))
            {
                return;
            }

            var notificationArgs = BuildNotificationArgs(displayName, context);
            _objLogger.Info("Sending WorkPermit creation WhatsApp message to: " + mobileNumber);
            WhatsappHelper.SendWhatsAppMessage(
                WhatsAppEvents.telmevo_work_permit_reassigning_template.ToString(),
                notificationArgs,
                mobileNumber);
        }

        /// <summary>
        /// Prefers WhatsAppNumber over MobileNumber and prefixes CountryCode in both cases. Every
        /// '+' is then removed. For example, CountryCode "+1" and WhatsAppNumber "5550100" give
        /// "+15550100" and then "15550100". If both numbers are blank, the result is empty, even
        /// when a country code is set.
        /// </summary>
        private static string BuildMobileNumber(UserDBO user)
        {
            if (user == null)
            {
                return string.Empty;
            }

            var whatsAppNumber = string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                ? (string.IsNullOrWhiteSpace(user.MobileNumber)
                    ? string.Empty
                    : user.CountryCode + user.MobileNumber)
                : user.CountryCode + user.WhatsAppNumber;

            return string.IsNullOrWhiteSpace(whatsAppNumber) ? string.Empty : whatsAppNumber.Replace("+", "");
        }

        /// <summary>
        /// Does nothing when the context is null or no approver was emailed. The organisation id
        /// passes through Convert.ToInt32, the work permit id is the record id, and the first
        /// emailed user id is passed as a separate argument.
        /// </summary>
        private static void SaveModuleNotifications(
            WorkPermitNotificationContext context,
            List<int> emailedUsers,
            Dictionary<int, string> templateContent,
            int mimetoModuleId)
        {
            if (context == null)
            {
                return;
            }

            if (emailedUsers == null || !emailedUsers.Any())
            {
                return;
            }

            AddUserModuleNotificationHelper.AddUserModuleNotification(
                Convert.ToInt32(context.OrgId),
                context.WorkPermitId,
                emailedUsers,
                templateContent,
                mimetoModuleId,
                UserModuleNotificationType.Email,
                emailedUsers.FirstOrDefault(),
                connectionString,
                context.Link);
        }

        /// <summary>
        /// Sends only WhatsApp. Keys of the JSON are user ids. Users who are not found, or who have
        /// neither a WhatsApp nor a mobile number, are skipped before any inspection is handled.
        /// </summary>
        public async Task InspectionNextDueDateNotificationAsync(string inspectionReminder)
        {
            var inspectionsByUser =
                JsonConvert.DeserializeObject<Dictionary<int, List<InspectionDueTodayResponseDto>>>(inspectionReminder);

            var usersRepo = new UsersRepo(connectionString);

            foreach (var userEntry in inspectionsByUser)
            {
                var userId = userEntry.Key;
                var inspections = userEntry.Value;
                var user = usersRepo.GetUserById(userId);
                if (user == null)
                {
                    continue;
                }

                // Follows the same rule as BuildMobileNumber: WhatsApp number first, then mobile
                // number, with the country code prefixed and every '+' removed from the combined
                // string.
                var mobileNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                    ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                    : !string.IsNullOrWhiteSpace(user.MobileNumber)
                        ? (user.CountryCode + user.MobileNumber).Replace("+", "")
                        : string.Empty;

                if (string.IsNullOrWhiteSpace(mobileNumber))
                {
                    continue;
                }

                // Follows the same precedence as BuildDisplayName, written inline.
                var displayName = !string.IsNullOrWhiteSpace(user.DisplayName)
                    ? user.DisplayName
                    : !string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName)
                        ? (user.FirstName + " " + user.LastName).Trim()
                        : "User";

                foreach (var inspection in inspections)
                {
                    // For InspectionId 42 and OrganisationId 7 the fragment is
                    // "42?dlType=viewInspection&orgID=7". It is put into the {0} slot of the
                    // format string that PortalLink returns for that organisation.
                    var link = inspection.InspectionId + "?dlType=viewInspection&orgID=" +
                               $"{inspection.OrganisationId}";
                    var inspectionViewLink = string.Format(PortalLink("INSPECTION_VIEW_LINK", inspection.OrganisationId), link);

                    // The organisation is read once per inspection, inside the loop, not once per
                    // user. A missing organisation passes null settings through the
                    // null-conditional operator.
                    var organisation = await new OrganisationRepo(_conn).GetOrgById(inspection.OrganisationId);
                    var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

                    var notificationArgs = new
                    {
                        DisplayName = displayName,
                        InspectionUid = inspection.InspectionUid,
                        InspectionName = inspection.InspectionName,
                        InspectionTypeName = inspection.InspectionTypeName,
                        SiteName = inspection.SiteName,
                        Link = inspectionViewLink,
                        EmailFooter = emailFooter
                    };

                    _objLogger.Info("## Sending Inspection WhatsApp Next Due Date Notification " + $"| UserId: {userId} | Inspection: {inspection.InspectionUid} ##");

                    WhatsappHelper.SendWhatsAppMessage(
                        WhatsAppEvents.telmevo_inspection_schedule_notification.ToString(),
                        notificationArgs,
                        mobileNumber);
                }
            }
        }



        /// <summary>
        /// Does the same per-user walk as InspectionNextDueDateNotificationAsync, but sends email,
        /// push and WhatsApp. It also lets extra user ids, supplied as a JSON list, receive every
        /// inspection in the batch.
        /// </summary>
        public async Task NextInspectionCreationReminderExecuteAsync(string inspectionReminder, string additionalUserIdsJson = null)
        {
            var inspectionsByUser =
                JsonConvert.DeserializeObject<Dictionary<int, List<InspectionDueTodayResponseDto>>>(inspectionReminder);


            if (!string.IsNullOrWhiteSpace(additionalUserIdsJson))
            {
                // Null entries in the JSON list are dropped. Blank or malformed JSON yields no
                // ids, so the merge step is skipped.
                var adminUserIds = GetUserIds(additionalUserIdsJson)
                    .Where(id => id.HasValue)
                    .Select(id => id.Value)
                    .ToList();

                if (adminUserIds.Any())
                {
                    // Flattens every user's list and keeps the first inspection for each
                    // InspectionId. For example, user 1 with A and B plus user 2 with B and C
                    // gives A, B and C.
                    var allInspections = inspectionsByUser.Values
                        .SelectMany(x => x)
                        .GroupBy(i => i.InspectionId)
                        .Select(g => g.First())
                        .ToList();

                    if (allInspections.Any())
                    {
                        foreach (var adminUserId in adminUserIds)
                        {
                            // An extra user missing from the map gets an empty list first. The
                            // dictionary is changed here, before the send loop enumerates it.
                            if (!inspectionsByUser.ContainsKey(adminUserId))
                            {
                                inspectionsByUser[adminUserId] = new List<InspectionDueTodayResponseDto>();
                            }

                            foreach (var inspection in allInspections)
                            {
                                // Skips inspections the user already holds. If user 1 from the
                                // example above is also an extra user, it gains only C and is
                                // never sent A or B twice.
                                if (!inspectionsByUser[adminUserId]
                                    .Any(i => i.InspectionId == inspection.InspectionId))
                                {
                                    inspectionsByUser[adminUserId].Add(inspection);
                                }
                            }
                        }
                    }
                }
            }

            var usersRepo = new UsersRepo(connectionString);

            foreach (var userEntry in inspectionsByUser)
            {
                var userId = userEntry.Key;
                var inspections = userEntry.Value;
                var user = usersRepo.GetUserById(userId);
                if (user == null)
                {
                    continue;
                }

                var mobileNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                    ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                    : !string.IsNullOrWhiteSpace(user.MobileNumber)
                        ? (user.CountryCode + user.MobileNumber).Replace("+", "")
                        : string.Empty;

                // A user is dropped only when there is neither a phone number nor an email. Push
                // notifications are not considered here, so a user with neither is skipped even if
                // they have devices.
                if (string.IsNullOrWhiteSpace(mobileNumber) && string.IsNullOrWhiteSpace(user.Email))
                {
                    continue;
                }

                var displayName = !string.IsNullOrWhiteSpace(user.DisplayName)
                    ? user.DisplayName
                    : !string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName)
                        ? (user.FirstName + " " + user.LastName).Trim()
                        : "User";

                foreach (var inspection in inspections)
                {
                    var link = inspection.InspectionId + "?dlType=viewInspection&orgID=" +
                               $"{inspection.OrganisationId}";
                    var inspectionViewLink = string.Format(
                        PortalLink("INSPECTION_VIEW_LINK", inspection.OrganisationId),
                        link);

                    var organisation = await new OrganisationRepo(_conn).GetOrgById(inspection.OrganisationId);
                    var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");


                    // These are the WhatsApp arguments. The email below builds its own set, with
                    // "NA" placeholders.
                    var notificationArgs = new
                    {
                        DisplayName = displayName,
                        InspectionUid = inspection.InspectionUid,
                        InspectionName = inspection.InspectionName,
                        InspectionTypeName = inspection.InspectionTypeName,
                        SiteName = inspection.SiteName,
                        Link = inspectionViewLink,
                        EmailFooter = emailFooter
                    };


                    if (!string.IsNullOrWhiteSpace(user.Email))
                    {
                        // Blank site name, UID and type name become "NA". NextDueDate is formatted
                        // as a two-digit day, an abbreviated month name from the current culture,
                        // and a four-digit year. CompletedDate carries the raw NextDueDate value.
                        var emailArgs = new
                        {
                            DisplayName = displayName,
                            InspectionName = inspection.InspectionName,
                            NextDueDate = inspection.NextDueDate.ToString("dd-MMM-yyyy"),
                            Link = inspectionViewLink,
                            SiteName = string.IsNullOrWhiteSpace(inspection.SiteName) ? "NA" : inspection.SiteName,
                            InspectionUid =
                                string.IsNullOrWhiteSpace(inspection.InspectionUid) ? "NA" : inspection.InspectionUid,
                            CompletedDate = inspection.NextDueDate,
                            InspectionTypeName = string.IsNullOrWhiteSpace(inspection.InspectionTypeName)
                                ? "NA"
                                : inspection.InspectionTypeName,
                            EmailFooter = emailFooter,
                        };

                        _objLogger.Info("## Sending Next Inspection Creation Reminder " +
                                        $"| UserId: {userId} | Inspection: {inspection.InspectionUid} ##");

                        var createInspectionEmailTemplate =
                            ConfigurationManager.AppSettings["NEW_INSPECTION_CREATION_REMINDER_TEMPLATE"];
                        var createInspectionEmailSubject =
                            ConfigurationManager.AppSettings["NEW_INSPECTION_CREATION_REMINDER_SUBJECT"];

                        // The send result is not inspected, and no module notification record is
                        // written on this path.
                        EmailHelper.SendEmail(
                            createInspectionEmailTemplate,
                            createInspectionEmailSubject,
                            emailArgs,
                            user.Email,
                            string.Empty,
                            null,
                            null,
                            null,
                            organisationEmailFromMappings.GetValueOrDefault(inspection
                                .OrganisationId));
                    }


                    // For Push Notification
                    var pushNotificationSubject = ConfigurationManager.AppSettings["NEXT_INSPECTION_CREATION_REMINDER_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                    // Push is attempted only when both the subject and body settings are present
                    // and non-blank.
                    var pushNotificationBodyStr = ConfigurationManager.AppSettings["NEXT_INSPECTION_CREATION_REMINDER_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                    if (!string.IsNullOrWhiteSpace(pushNotificationSubject) && !string.IsNullOrWhiteSpace(pushNotificationBodyStr))
                    {
                        // Devices are chosen by event name, organisation and user. A null or empty
                        // result skips push for this inspection.
                        var userDevices = GetTargetedUserDevices(NotificationEvents.NEXT_INSPECTION_CREATION_NOTIFICATION.ToString(),
                        inspection.OrganisationId, userId);
                        if (userDevices != null && userDevices.Any())
                        {
                            // The subject fills {0} with the inspection UID. The body fills {0}
                            // with the display name, {1} with the UID and {2} with the site name.
                            string titleOverride = string.Format(pushNotificationSubject, inspection.InspectionUid);
                            var pushNotificationBody = string.Format(pushNotificationBodyStr, displayName, inspection.InspectionUid, inspection.SiteName);
                            var notificationObj = new NotificationDBO()
                            {
                                Description = pushNotificationBody,
                                LinkUrl = inspectionViewLink
                            };

                            // The notification object and properties are built once per inspection
                            // and shared by all of the user's devices.
                            var notificationProps = new PushNotificationProperties()
                            {
                                InspectionId = Convert.ToInt64(inspection.InspectionId),
                                OrganisationId = inspection.OrganisationId,
                                NotificationType = NotificationType.NEW_INSPECTION_CREATED,
                                TitleOverride = titleOverride,
                            };
                            foreach (var userDevice in userDevices)
                            {
                                if (userDevice != null)
                                {
                                    // Null device entries are skipped. The site name, or
                                    // "Inspection" when it is blank, is passed as the third
                                    // argument.
                                    AwsHelper.SendAppNotification(userDevice, notificationObj, string.IsNullOrWhiteSpace(inspection.SiteName) ? "Inspection" : inspection.SiteName,
                                        _conn.ConnectionString, notificationProps);
                                }
                            }
                        }
                    }

                    // For Whatsapp
                    if (!string.IsNullOrWhiteSpace(mobileNumber))
                    {
                        // WhatsApp is sent only when a number was resolved. A user reached only
                        // through email skips this step.
                        _objLogger.Info("## Sending Sending Next Inspection Creation Reminder Whatsapp " +
                                        $"| UserId: {userId} | Inspection: {inspection.InspectionUid} ##");
                        WhatsappHelper.SendWhatsAppMessage(
                            WhatsAppEvents.telmevo_inspection_schedule_notification.ToString(),
                            notificationArgs,
                            mobileNumber);
                    }
                }
            }
        }

        /// <summary>
        /// Sends notifications for new PSSR assignment via email, WhatsApp and push notification
        /// </summary>
        public async Task SendNotificationForPssrAssignmentAsync(
            string eventName,
            string userIdsJson,
            int pssrId,
            string pssrUid,
            string organisationName,
            string siteName,
            string createdByUserName,
            long orgId
        )
        {

            // Steps run in this order: parse ids, narrow them to active organisation users, load
            // user details, then compute the module id, link and footer once. After that, each
            // user gets email and WhatsApp, and finally devices get push notifications.
            _objLogger.Info("Executing email and WhatsApp notifications for PSSR assignment");

            // Blank, malformed or null JSON gives an empty list and returns early, before any
            // lookup.
            var userIds = GetUserIds(userIdsJson);
            if (!userIds.Any())
            {
                _objLogger.Info("No users found for PSSR assignment notification");
                return;
            }

            // Filter to only include active users in the target organisation
            userIds = GetActiveUserIdsForOrganisation(userIds, (int)orgId);

            // The push loop below uses this filtered id list, so users removed by the active-user
            // filter get no push either.
            var usersInfo = GetUsers(userIds);
            if (!usersInfo.Any())
            {
                _objLogger.Info("No user details found for PSSR assignment notification");
                return;
            }

            // The module id, link, organisation and footer are the same for every recipient, so
            // they are fetched once, outside the loop.
            var mimetoModuleId = GetPssrMimetoModuleId();
            var link = BuildPssrLink(orgId, pssrId);
            var organisation = await GetOrganisationAsync(orgId);
            var emailFooter = GetEmailFooter(organisation);

            foreach (var user in usersInfo)
            {
                // Null users and users with an id of zero or less are skipped.
                if (user == null || user.Id <= 0)
                {
                    continue;
                }

                // Users are notified one after another. NotifyUserAsync finishes its work
                // synchronously.
                await NotifyUserAsync(new PssrAssignmentNotificationContext
                {
                    User = user,
                    PssrUid = pssrUid,
                    SiteName = siteName,
                    OrganisationName = organisationName,
                    CreatedByUserName = createdByUserName,
                    Link = link,
                    MimetoModuleId = mimetoModuleId,
                    EmailFooter = emailFooter,
                    OrgId = (int)orgId,
                    PssrId = pssrId
                });
            }

            // For Push Notification
            var pnObj = new NotificationDBO();
            // The subject goes in unformatted as the title override. Only the body is formatted,
            // with {0} set to the PSSR UID.
            var pnSubject = ConfigurationManager.AppSettings["PSSR_ASSIGNMENT_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var pnBody = ConfigurationManager.AppSettings["PSSR_ASSIGNMENT_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var devRepo = new UserDeviceRepo(_conn);

            PelrivoHelper.LogInfo("# Preparing notification body #");

            // Prepare Dynamic Replacements
            pnBody = String.Format(pnBody, pssrUid);

            // One notification object and one properties object are shared by every device of
            // every user.
            pnObj.Description = pnBody;
            pnObj.LinkUrl = link;

            var pushNotificationProperties = new PushNotificationProperties
            {
                NotificationType = NotificationType.PSSR_NOTIFICATION,
                OrganisationId = Convert.ToInt32(orgId),
                PssrId = pssrId,
                SiteName = siteName,
                TitleOverride = pnSubject
            };

            // Device lookup runs for each filtered id, not for usersInfo, so push does not depend
            // on the user detail lookup.
            foreach (var userId in userIds)
            {
                var userID = userId.Value;

                foreach (var userDevice in GetTargetedUserDevices(eventName, (int)orgId, userID))
                {
                    PelrivoHelper.LogInfo("# Checking for device existence #");

                    // Null device entries are logged and skipped.
                    if (userDevice is null)
                    {
                        PelrivoHelper.LogInfo("# No device exists #");
                        continue;
                    }
                    else
                    {
                        PelrivoHelper.LogInfo("# User device exists #");
                    }

                    _objLogger.Debug("Sending PSSR Assignment Notification for PSSR Id:" + pssrId.ToString());
                    // The send result is only logged. A failed push is not retried or recorded.
                    var pushNotificationSent = AwsHelper.SendAppNotification(userDevice, pnObj, organisationName, connectionString, pushNotificationProperties);
                    if (!pushNotificationSent)
                    {
                        PelrivoHelper.LogInfo("# Push notification did not send #");
                    }
                    else
                    {
                        PelrivoHelper.LogInfo("# Push notification sent #");
                    }
                }
            }
        }

        /// <summary>
        /// Blank input, malformed JSON (caught as JsonException) and a JSON null all produce an
        /// empty list. Valid input such as "[3,null,5]" keeps its null entries, and callers filter
        /// or unwrap them.
        /// </summary>
        private static List<int?> GetUserIds(string userIdsJson)
        {
            if (string.IsNullOrWhiteSpace(userIdsJson))
            {
                return new List<int?>();
            }

            try
            {
                return JsonConvert.DeserializeObject<List<int?>>(userIdsJson) ?? new List<int?>();
            }
            catch (JsonException)
            {
                return new List<int?>();
            }
        }

        /// <summary>
        /// A null repository result becomes an empty list, so callers can call Any() without a null
        /// check.
        /// </summary>
        private static List<UserDBO> GetUsers(List<int?> userIds)
        {
            var usersRepo = new UsersRepo(connectionString);
            return usersRepo.GetUserDetailsByIds(userIds) ?? new List<UserDBO>();
        }

        /// <summary>
        /// Looks up the module id by the module name "PSSR". It is used when storing email records.
        /// </summary>
        private static int GetPssrMimetoModuleId()
        {
            var taltetorRepo = new TaltetorRepo(connectionString);
            return taltetorRepo.GetMimetoModuleIdByModuleName("PSSR");
        }

        /// <summary>
        /// The PSSR_VIEW_LINK setting is a format string. Slot {0} receives the organisation id and
        /// slot {1} the PSSR id.
        /// </summary>
        private static string BuildPssrLink(long orgId, int pssrId)
        {
            return string.Format(
                ConfigurationManager.AppSettings["PSSR_VIEW_LINK"],
                orgId,
                pssrId
            );
        }

        /// <summary>
        /// The long organisation id is cast to int before the lookup.
        /// </summary>
        private async Task<OrganisationDBO> GetOrganisationAsync(long orgId)
        {
            var orgRepo = new OrganisationRepo(_conn);
            return await orgRepo.GetOrgById((int)orgId);
        }

        /// <summary>
        /// Uses the same precedence as BuildDisplayName: DisplayName, then trimmed first and last
        /// name, then "User".
        /// </summary>
        private static string ResolveDisplayName(UserDBO user)
        {
            if (!string.IsNullOrWhiteSpace(user.DisplayName))
            {
                return user.DisplayName;
            }

            if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
            {
                return (user.FirstName + " " + user.LastName).Trim();
            }

            return "User";
        }

        /// <summary>
        /// Returns a completed task immediately when the user is missing or has a non-positive id.
        /// Otherwise it sends the email first and then the WhatsApp message, independently of each
        /// other. The email context also carries user, organisation, PSSR and module ids, because
        /// the email step stores a module notification record.
        /// </summary>
        private Task NotifyUserAsync(PssrAssignmentNotificationContext context)
        {
            if (context?.User == null || context.User.Id <= 0)
            {
                return Task.FromResult(0);
            }

            var displayName = ResolveDisplayName(context.User);

            var commonParams = new PssrAssignmentEmailContext
            {
                Email = context.User.Email,
                DisplayName = displayName,
                PssrUid = context.PssrUid,
                SiteName = context.SiteName,
                OrganisationName = context.OrganisationName,
                CreatedByUserName = context.CreatedByUserName,
                Link = context.Link,
                UserId = context.User.Id.Value,
                OrgId = context.OrgId,
                PssrId = context.PssrId,
                MimetoModuleId = context.MimetoModuleId,
                EmailFooter = context.EmailFooter
            };

            SendPssrAssignmentEmail(commonParams);
            SendPssrAssignmentWhatsApp(
                context.User,
                displayName,
                context.PssrUid,
                context.SiteName,
                context.OrganisationName,
                context.CreatedByUserName,
                context.Link,
                context.EmailFooter
            );

            return Task.FromResult(0);
        }

        private void SendPssrAssignmentEmail(PssrAssignmentEmailContext context)
        {
            // The email body carries the same fields as the WhatsApp arguments.
            var emailMessageBody = new
            {
                DisplayName = context.DisplayName,
                PssrUid = context.PssrUid,
                SiteName = context.SiteName,
                OrganisationName = context.OrganisationName,
                CreatedByUserName = context.CreatedByUserName,
                Link = context.Link,
                EmailFooter = context.EmailFooter,
            };

            _objLogger.Info("Sending PSSR assignment email to: " + context.Email);
            var response = EmailHelper.SendEmail(
                ConfigurationManager.AppSettings["PSSR_ASSIGNMENT_EMAIL_TEMPLATE"],
                ConfigurationManager.AppSettings["PSSR_ASSIGNMENT_EMAIL_SUBJECT"],
                emailMessageBody,
                context.Email,
                "",
                null,
                null,
                null,
                organisationEmailFromMappings.GetValueOrDefault(context.OrgId));

            // Save to user_module_notifications if email was sent successfully
            if (response?.isSent == true)
            {
                var templateContent = new Dictionary<int, string>();
                if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                {
                    templateContent[context.UserId] = response.TemplateContent;
                }

                // Records a single recipient. The same user id appears both in the recipient list
                // and as the separate user argument.
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                    context.OrgId,
                    context.PssrId,
                    new List<int> { context.UserId },
                    templateContent,
                    context.MimetoModuleId,
                    UserModuleNotificationType.Email,
                    context.UserId,
                    connectionString,
                    context.Link
                );
            }
        }

        /// <summary>
        /// Uses the WhatsApp number when present, otherwise the country code plus the mobile
        /// number. Every '+' is removed. Unlike BuildMobileNumber, this path has no empty-number
        /// check before sending.
        /// </summary>
        private void SendPssrAssignmentWhatsApp(
            UserDBO user,
            string displayName,
            string pssrUid,
            string siteName,
            string organisationName,
            string createdByUserName,
            string link,
            string emailFooter)
        {
            var mobileNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                : (user.CountryCode + user.MobileNumber).Replace("+", "");

            var whatsAppParams = new
            {
                DisplayName = displayName,
                PssrUid = pssrUid,
                SiteName = siteName,
                OrganisationName = organisationName,
                CreatedByUserName = createdByUserName,
                Link = link,
                EmailFooter = emailFooter
            };

            _objLogger.Info("Sending PSSR assignment WhatsApp to: " + mobileNumber);
            WhatsappHelper.SendWhatsAppMessage(
                WhatsAppEvents.telmevo_pssr_assigned_template.ToString(),
                whatsAppParams,
                mobileNumber);
        }
    }
}

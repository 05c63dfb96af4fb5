/*
 * Sends reminder and notification messages over three channels: WhatsApp template messages, emails
 * and app push notifications. The messages cover maintenance notices, overdue PPE and PPE return
 * reminders, PTW closure, end-time and pending-with reminders, welcome emails for new organisation
 * owners, and inspection reminders. Most methods take a JSON string or plain parameters, look up
 * contacts or devices through repositories, build an anonymous payload and hand it to
 * WhatsappHelper, EmailHelper or AwsHelper. Phone numbers are built everywhere by joining country
 * code and number and removing every '+'. InspectionReminderNotification fans each reminder out to
 * WhatsApp, InspectionReminderEmail and PushInspectionReminderNotification according to its flags.
 * The methods rely on fields defined outside this file (connectionString, _conn, _objLogger,
 * _exceptionLogger, organisationEmailFromMappings), and each method handles errors in its own way.
 */
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;


namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        //! [ send maintenance notifications #dp2 ] !//
        public void SendMaintenanceNotifications(List<int> orgIds, string message)
        {
            // A null or empty list returns before any repository is created, so no query runs and
            // nothing is sent.
            if (orgIds == null || orgIds.Count == 0)
            {
                PelrivoHelper.LogInfo("No Org IDs to process for TELMEVO_SERVICE_TEMPLATE.", null, "SendMaintenanceNotifications");
                return;
            }

            // The ids are serialized to JSON only for the log line, for example [3,7].
            PelrivoHelper.LogInfo("# Starting SendMaintenanceNotifications for OrgIds: " + JsonConvert.SerializeObject(orgIds), null, "SendMaintenanceNotifications");

            try
            {
                // This outer try covers building the repository and looking up owners; a failure
                // in either is logged by the catch at the end, and nothing is sent to any owner.
                var orgRepo = new OrganisationRepo(connectionString);

                // get owner contact details for the requested org IDs
                var ownerDetails = orgRepo.GetOwnerDetailsForOrganisations(orgIds);

                // An empty or null owner list ends the run here, so the "Finished" line is not
                // logged in that case.
                if (ownerDetails == null || ownerDetails.Count == 0)
                {
                    PelrivoHelper.LogInfo("No owner details found for specified orgs. Nothing to send.", null, "SendMaintenanceNotifications");
                    return;
                }

                // send notification to each owner
                foreach (var owner in ownerDetails)
                {
                    // This inner try wraps each owner separately, so a failed send for one owner
                    // is logged and the loop moves on to the next owner.
                    try
                    {
                        // build dynamic parameters (Child 1 = owner display name, Child 2 = maintenance message)
                        var whatsappParams = new
                        {
                            Child_1 = owner.DisplayName,
                            Child_2 = message
                        };

                        // resolve mobile number: prefer WhatsApp number if present, else MobileNumber
                        string ownerMobile = !string.IsNullOrWhiteSpace(owner.WhatsAppNumber)
                                                ? (owner.CountryCode + owner.WhatsAppNumber).Replace("+", "")
                                                : (owner.CountryCode + owner.MobileNumber).Replace("+", "");

                        // The number comes from CountryCode plus WhatsAppNumber when that is set,
                        // otherwise from CountryCode plus MobileNumber, with every '+' removed;
                        // "+44" and "7700" give "447700". The string is blank only when the
                        // country code and the chosen number are both blank.
                        if (!string.IsNullOrWhiteSpace(ownerMobile))
                        {
                            PelrivoHelper.LogInfo($"Sending Maintenance Notification to {owner.DisplayName} at {ownerMobile}", null, "SendMaintenanceNotifications");
                            // The template is passed as the enum member's name, and the anonymous
                            // object's Child_1 and Child_2 properties carry the owner name and the
                            // message text.
                            WhatsappHelper.SendWhatsAppMessage(
                                WhatsAppEvents.telmevo_service_template.ToString(),
                                whatsappParams,
                                ownerMobile
                            );
                        }
                        else
                        {
                            PelrivoHelper.LogInfo($"No valid mobile number for owner {owner.DisplayName}. Skipping.", null, "SendMaintenanceNotifications");
                        }
                    }
                    catch (Exception exUser)
                    {
                        // The exception is logged and swallowed, so the caller never learns which
                        // owners failed.
                        PelrivoHelper.LogError(exUser, null, "SendMaintenanceNotifications");
                    }
                }

                PelrivoHelper.LogInfo("# Finished sending maintenance notifications. #", null, "SendMaintenanceNotifications");
            }
            catch (Exception ex)
            {
                // This catches only failures outside the per-owner loop, such as the repository
                // lookup.
                PelrivoHelper.LogError(ex, null, "SendMaintenanceNotifications");
            }
        }

        //! [ overdue ppe issue notification ] !//
        public void SendOverduePPENotification(string siteName, string issuedToUserName, int issuedByUserId, string issuedByUserName, string ppeIssueId, string ppeUid, string returnExpectedBy, string allNotificationUserIds, long organisationId)
        {
            // This method has no try around the lookups or sends, so an exception from the
            // repository or WhatsappHelper leaves the method and skips the remaining users.
            var usersRepo = new UsersRepo(connectionString);

            _objLogger.Info("---- Starting Overdue PPE Notification ----");
            _objLogger.Info($"SiteName: {siteName}, IssuedToUserName: {issuedToUserName}, IssuedByUserName: {issuedByUserName}, PPEIssueId: {ppeIssueId}, PPEUid: {ppeUid}, ReturnExpectedBy: {returnExpectedBy}");
            _objLogger.Info("AllNotificationUserIds Input: " + allNotificationUserIds);

            var notificationUserIds = new List<int>();

            // The portal link is resolved per organisation and later used as a composite format
            // string, with organisationId as argument 0 and ppeIssueId as argument 1.
            string ppeViewLink = PortalLink("PPE_VIEW_LINK", organisationId);

            // Only process valid comma-separated integers
            if (!string.IsNullOrWhiteSpace(allNotificationUserIds))
            {
                // The incoming string can arrive JSON-escaped, so quotes and backslashes are
                // stripped before splitting.
                try
                {
                    // Remove surrounding double quotes and any backslashes
                    allNotificationUserIds = allNotificationUserIds.Trim('"').Replace(@"\", "");
                    // Logs the value after cleaning, so it can be compared with the raw input
                    // logged above.
                    _objLogger.Info($"AllNotificationUserIds: {allNotificationUserIds}");

                    // For example, "\"12, 5,abc,5,-3\"" becomes "12, 5,abc,5,-3". Its parts parse
                    // to 12, 5, 0, 5 and -3; keeping values above zero leaves 12, 5 and 5;
                    // Distinct gives [12,5]. Text that is not numeric and values of zero or below
                    // drop out, and each user is messaged once.
                    notificationUserIds = allNotificationUserIds
                        .Split(',')
                        .Select(id => int.TryParse(id.Trim(), out int uid) ? uid : 0)
                        .Where(parsedId => parsedId > 0)
                        .Distinct()
                        .ToList();
                }
                catch (Exception ex)
                {
                    // If anything here throws, notificationUserIds keeps its empty starting value,
                    // and the count check below ends the method.
                    _objLogger.Error(ex, "Exception while parsing AllNotificationUserIds: {Message}", ex.Message);
                }
            }
            else
            {
                _objLogger.Warn("AllNotificationUserIds is null or empty.");
            }

            // This is reached both for a blank input and for input where no id survived parsing.
            if (notificationUserIds.Count == 0)
            {
                _objLogger.Warn("No valid notification user IDs parsed. Notification will not be sent.");
                return;
            }

            // Each id causes one repository lookup and at most one WhatsApp send.
            foreach (var userId in notificationUserIds)
            {
                _objLogger.Info($"Processing user ID: {userId}");
                var user = usersRepo.GetUserById(userId);

                if (user != null)
                {
                    // The number falls back from WhatsApp to mobile and then to an empty string,
                    // and an empty string takes the warning branch. For example, CountryCode
                    // "+91", a blank WhatsApp number and Mobile "98765" give "9198765".
                    string mobileNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                                              ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                                              : (!string.IsNullOrWhiteSpace(user.MobileNumber))
                                                    ? (user.CountryCode + user.MobileNumber).Replace("+", "")
                                                    : "";

                    // The name falls back from DisplayName to first and last name trimmed
                    // (FirstName "Ana" with LastName null gives "Ana"), and then to the literal
                    // "User".
                    string recipientName = !string.IsNullOrWhiteSpace(user.DisplayName)
                                               ? user.DisplayName
                                               : (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
                                                     ? (user.FirstName + " " + user.LastName).Trim()
                                                     : "User";

                    if (!string.IsNullOrWhiteSpace(mobileNumber))
                    {
                        // Child_1 is the person being notified, while Child_2 is the person the
                        // PPE was issued to. Child_6 fills the portal link's format placeholders.
                        var whatsappParams = new
                        {
                            Child_1 = recipientName,
                            Child_2 = issuedToUserName,
                            Child_3 = ppeUid,
                            Child_4 = siteName,
                            Child_5 = returnExpectedBy,
                            Child_6 = string.Format(ppeViewLink, organisationId, ppeIssueId)
                        };

                        // The payload is serialized to JSON so the log line shows the actual
                        // template values.
                        _objLogger.Info($"Message payload for User {user.Id}: {JsonConvert.SerializeObject(whatsappParams)}");

                        _objLogger.Info($"## Sending Overdue PPE notification to: {mobileNumber} ##");
                        WhatsappHelper.SendWhatsAppMessage(
                            WhatsAppEvents.telmevo_ppe_overdue_template_v2.ToString(),
                            whatsappParams,
                            mobileNumber
                        );
                    }
                    else
                    {
                        // The user exists but has neither a WhatsApp number nor a mobile number.
                        _objLogger.Warn($"User {userId} has no valid contact number for notification.");
                    }
                }
                else
                {
                    _objLogger.Warn($"User not found: UserId = {userId}");
                }
            }

            _objLogger.Info("---- Completed Overdue PPE Notification ----");
        }


        /// <summary>
        /// Sends one return reminder to the user the PPE was issued to. In this payload Child_2 is
        /// the issuer's name, whereas in the overdue message it is the receiver's name.
        /// </summary>
        public void SendPPEReturnReminderNotification(string siteName, int issuedToUserId, string issuedToUserName, int issuedByUserId, string issuedByUserName, string ppeIssueId, string ppeUid, string returnBy, long organisationId)
        {
            // No try is used here either, so repository or send failures reach the caller.
            var usersRepo = new UsersRepo(connectionString);

            var issuedToUser = usersRepo.GetUserById(issuedToUserId);

            // This is the same per-organisation link format as in the overdue message: argument 0
            // is organisationId and argument 1 is ppeIssueId.
            string ppeViewLink = PortalLink("PPE_VIEW_LINK", organisationId);

            // A missing user only produces a warning, and no message is sent.
            if (issuedToUser != null)
            {
                // Determine mobile number
                string mobileNumber = !string.IsNullOrWhiteSpace(issuedToUser.WhatsAppNumber)
                                          ? (issuedToUser.CountryCode + issuedToUser.WhatsAppNumber).Replace("+", "")
                                          : (!string.IsNullOrWhiteSpace(issuedToUser.MobileNumber))
                                                ? (issuedToUser.CountryCode + issuedToUser.MobileNumber).Replace("+", "")
                                                : "";

                // Determine display name
                string recipientName = !string.IsNullOrWhiteSpace(issuedToUser.DisplayName)
                                           ? issuedToUser.DisplayName
                                           : (!string.IsNullOrWhiteSpace(issuedToUser.FirstName) || !string.IsNullOrWhiteSpace(issuedToUser.LastName))
                                                 ? (issuedToUser.FirstName + " " + issuedToUser.LastName).Trim()
                                                 : "User";

                // The mobile number is blank only when neither a WhatsApp number nor a mobile
                // number is set.
                if (!string.IsNullOrWhiteSpace(mobileNumber))
                {
                    // Prepare payload
                    var whatsappParams = new
                    {
                        Child_1 = recipientName,
                        Child_2 = issuedByUserName,
                        Child_3 = ppeUid,
                        Child_4 = siteName,
                        Child_5 = returnBy,
                        Child_6 = string.Format(ppeViewLink, organisationId, ppeIssueId)
                    };

                    _objLogger.Info($"## Sending PPE Return Reminder notification to {recipientName} ({mobileNumber}) ##");
                    // The full payload is logged only at Debug level, while the recipient line
                    // above is logged at Info level.
                    _objLogger.Debug("Message payload: " + JsonConvert.SerializeObject(whatsappParams));

                    // The reminder uses the v2 reminder template, while the overdue message uses
                    // the v2 overdue template.
                    WhatsappHelper.SendWhatsAppMessage(
                        WhatsAppEvents.telmevo_ppe_reminder_template_v2.ToString(),
                        whatsappParams,
                        mobileNumber
                    );
                }
                else
                {
                    _objLogger.Warn($"User {issuedToUserId} has no valid contact number for notification.");
                }
            }
            else
            {
                _objLogger.Warn($"User not found: UserId = {issuedToUserId}");
            }
        }


        /// <summary>
        /// Sends a PTW closure WhatsApp reminder to the requester of each permit in a JSON array of
        /// PermitToWorkDBO. Each record must have OrganisationId, PermitToWorkEndDate and
        /// PtwEndTime, because their .Value is read.
        /// </summary>
        public void SendNotificationForPtwClosureReminder(string ptwRecords)
        {
            var ptwRecordsObj = JsonConvert.DeserializeObject<List<PermitToWorkDBO>>(ptwRecords);
            var orgRepo = new OrganisationRepo(_conn);
            // Time zones are fetched once for every distinct organisation: records for orgs 4, 4
            // and 9 cause one lookup for [4,9]. Each record then reads its zone by organisation
            // id.
            var timeZoneByOrgId = orgRepo.GetTimeZoneByOrgIds(ptwRecordsObj.Select(permit => permit.OrganisationId.Value)
                                                                           .Distinct()
                                                                           .ToList());

            // There is no per-record try, so an exception on one permit stops the permits after
            // it.
            foreach (var ptwRecord in ptwRecordsObj)
            {
                // Only the requester's mobile number is used here; records without one are skipped
                // silently, with no WhatsApp-number fallback.
                if (!string.IsNullOrWhiteSpace(ptwRecord.RequestedByMobileNumber))
                {
                    // determine mobile number
                    string mobileNumber = (ptwRecord.CountryCode + ptwRecord.RequestedByMobileNumber).Replace("+", "");
                    string recipientName = ptwRecord.RequestedByName;

                    // Child_2 combines the end date and the end time, converts the result to the
                    // organisation's local time and formats it with the DATE_FORMAT setting.
                    // Child_4 is null when there is no start date. Child_7 is a PTW link built
                    // from the organisation id and permit id converted to long.
                    var whatsappParams = new
                    {
                        Child_1 = recipientName,
                        Child_2 = TimeConverter.LocalTime(ptwRecord.PermitToWorkEndDate.Value + ptwRecord.PtwEndTime.Value, timeZoneByOrgId[ptwRecord.OrganisationId.Value]).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]),
                        Child_3 = ptwRecord.PermitToWorkUId,
                        Child_4 = ptwRecord.PermitToWorkStartDate?.ToString(ConfigurationManager.AppSettings["PTW_START_DATE_FORMAT"]),
                        Child_5 = ptwRecord.StringJobTypeNames,
                        Child_6 = ptwRecord.SiteName,
                        Child_7 = BuildPtwLink(Convert.ToInt64(ptwRecord.OrganisationId), Convert.ToInt64(ptwRecord.Id)),
                    };
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_reminder_for_ptw_closure_v2.ToString(), whatsappParams, mobileNumber);
                }
            }
        }

        /// <summary>
        /// Sends push reminders about a permit's end time to the requester's devices. eventName
        /// decides which devices GetTargetedUserDevices returns.
        /// </summary>
        public void SendPtwEndTimeReminderPushNotification(string eventName, string ptwRecords)
        {
            var userDeviceRepo = new UserDeviceRepo(_conn);
            var ptwRecordsObj = JsonConvert.DeserializeObject<List<PermitToWorkDBO>>(ptwRecords);
            var orgRepo = new OrganisationRepo(_conn);
            // The batch time-zone lookup sits outside the per-record try, so a failure here stops
            // the whole call.
            var timeZoneByOrgId = orgRepo.GetTimeZoneByOrgIds(ptwRecordsObj.Select(permit => permit.OrganisationId.Value)
                                                                           .Distinct()
                                                                           .ToList());
            foreach (var ptwRecord in ptwRecordsObj)
            {
                // Each permit is handled in its own try, so one bad record is logged and the loop
                // continues.
                try
                {
                    // Permits without a requester have nobody to notify.
                    if (ptwRecord.RequestedBy == null)
                    {
                        PelrivoHelper.LogInfo($"PTW {ptwRecord.PermitToWorkUId}: No RequestedBy user, skipping push notification.", null, "SendPtwEndTimeReminderPushNotification");
                        continue;
                    }

                    // Resolve the requester's devices targeted for this event.
                    List<UserDeviceDBO> userDeviceDBOList = new List<UserDeviceDBO>();
                    // Devices are looked up for the requester only; the result replaces the empty
                    // list created just above.
                    userDeviceDBOList = GetTargetedUserDevices(eventName, ptwRecord.OrganisationId.Value, new List<int?> { ptwRecord.RequestedBy });
                    if (userDeviceDBOList == null || !userDeviceDBOList.Any())
                    {
                        PelrivoHelper.LogInfo($"PTW {ptwRecord.PermitToWorkUId}: No registered devices for user {ptwRecord.RequestedBy}, skipping push notification.", null, "SendPtwEndTimeReminderPushNotification");
                        continue;
                    }

                    // The end time is formatted the same way as in the WhatsApp closure reminder.
                    string endTime = TimeConverter.LocalTime(ptwRecord.PermitToWorkEndDate.Value + ptwRecord.PtwEndTime.Value, timeZoneByOrgId[ptwRecord.OrganisationId.Value]).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
                    // The subject setting takes {0} as the permit UID, and the body setting takes
                    // {0} as the UID and {1} as the formatted end time.
                    string receiverMessageSubject = string.Format(ConfigurationManager.AppSettings["PTW_END_TIME_REMINDER_PUSH_SUBJECT"], ptwRecord.PermitToWorkUId);
                    string receiverMessagebody = string.Format(ConfigurationManager.AppSettings["PTW_END_TIME_REMINDER_PUSH_BODY"], ptwRecord.PermitToWorkUId, endTime);

                    // Only the body goes into the notification record; the subject is passed to
                    // the send call separately.
                    NotificationDBO notificationObj = new NotificationDBO
                    {
                        Description = receiverMessagebody
                    };

                    // These properties tie the push to the permit and organisation, and mark it as
                    // a general PTW notification.
                    PushNotificationProperties notificationProperties = new PushNotificationProperties
                    {
                        PermitToWorkId = ptwRecord.Id ?? (long?)null,
                        OrganisationId = ptwRecord.OrganisationId.Value,
                        NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
                    };

                    // One send per device: each result is logged as sent or failed, and a failure
                    // neither stops the other devices nor is retried.
                    foreach (UserDeviceDBO userDeviceDBO in userDeviceDBOList)
                    {
                        bool pushSent = AwsHelper.SendAppNotification(userDeviceDBO, notificationObj, receiverMessageSubject, connectionString, notificationProperties);
                        PelrivoHelper.LogInfo($"PTW {ptwRecord.PermitToWorkUId}: Push notification to device {userDeviceDBO.Id} - {(pushSent ? "sent" : "failed")}.", null, "SendPtwEndTimeReminderPushNotification");
                    }
                }
                catch (Exception ex)
                {
                    PelrivoHelper.LogError(ex, null, "SendPtwEndTimeReminderPushNotification");
                }
            }
        }

        /// <summary>
        /// Emails a welcome message to each user in the JSON id array, for the given organisation
        /// name.
        /// </summary>
        public void SendNotificationForNewOrganisationOwner(string userIdsJson, string organisationName)
        {
            var organisationRepo = new OrganisationRepo(connectionString);
            var userIds = JsonConvert.DeserializeObject<List<int>>(userIdsJson);
            // The repository returns the email details for the given user ids, and the loop below
            // sends one email for each entry.
            var ownerEmailInfos = organisationRepo.GetUserEmailInfoWithOrgAndPassword(userIds);
            _objLogger.Debug("Executing email notifications to new organisation owners");

            foreach (var owner in ownerEmailInfos)
            {
                // Determine recipient name
                string recipientName = !string.IsNullOrWhiteSpace(owner.DisplayName)
                    ? owner.DisplayName
                    : (!string.IsNullOrWhiteSpace(owner.FirstName) || !string.IsNullOrWhiteSpace(owner.LastName))
                        ? owner.FirstName + " " + owner.LastName
                        : "User";

                var emailParams = new
                {
                    Organisation = organisationName,
                    UserName = recipientName
                };
                _objLogger.Debug($"Sending organisation owner welcome email to: {owner.Email}");
                // The template and subject both come from app settings. There is no try, so a
                // failed send stops the owners after it.
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_ORGANISATION_OWNER_EMAIL_TEMPLATE"], ConfigurationManager.AppSettings["NEW_ORGANISATION_OWNER_EMAIL_SUBJECT"], emailParams, owner.Email, "");
            }
        }

        //! [ inspection schedule reminder ] !//
        public void InspectionReminderNotification(string inspectionReminder)
        {
            // Every reminder in the array can go out through up to three independent channels,
            // chosen by its own flags.
            var reminders = JsonConvert.DeserializeObject<List<InspectionReminderNotificationDBO>>(inspectionReminder);

            foreach (var reminder in reminders)
            {
                // For InspectionId 88 in organisation 5, this gives
                // "88?dlType=viewInspection&orgID=5", which becomes argument 0 of the
                // organisation's INSPECTION_VIEW_LINK format.
                string reportUrl = $"{reminder.InspectionId}?dlType=viewInspection&orgID={ reminder.OrganisationId }";
                string deepLink = string.Format(PortalLink("INSPECTION_VIEW_LINK", reminder.OrganisationId), reportUrl);

                // WhatsApp needs both the flag and a non-blank number; the email and push checks
                // below do not depend on this one.
                if (reminder.WhatsAppFlag && !string.IsNullOrWhiteSpace(reminder.WhatsAppNumber))
                {
                    var whatsappParams = new
                    {
                        Child_1 = reminder.UserName,
                        Child_2 = reminder.InspectionName,
                        Child_3 = reminder.DueDateFormatted,
                        Child_4 = reminder.SiteName,
                        Child_5 = reminder.InspectionUid,
                        Child_6 = deepLink
                    };

                    // Interpolating the anonymous object logs the text its ToString produces,
                    // which lists property names and values.
                    _objLogger.Info($"Message payload: {whatsappParams}");
                    _objLogger.Info($"## Sending WhatsApp notification to: {reminder.CountryCode + reminder.WhatsAppNumber} ##");
                    
                    // A ReminderTime of 0 picks the "before" template, and any other value picks
                    // the "after" template.
                    WhatsappHelper.SendWhatsAppMessage(reminder.ReminderTime == 0 
                        ? WhatsAppEvents.telmevo_inspection_reminder_before_template.ToString()
                        : WhatsAppEvents.telmevo_inspection_reminder_after_template.ToString(), 
                                                       whatsappParams, 
                                                       (reminder.CountryCode + reminder.WhatsAppNumber).Replace("+", ""));
                }

                if (reminder.EmailFlag)
                {
                    // The single reminder is serialized back to JSON, because
                    // InspectionReminderEmail takes a string that may hold either one object or an
                    // array.
                    InspectionReminderEmail(JsonConvert.SerializeObject(reminder));
                }

                if (reminder.NotificationFlag) 
                {
                    // This call catches its own errors, so a push failure does not stop the rest
                    // of the loop.
                    PushInspectionReminderNotification(reminder);
                }
            }
        }
        //! [ inspection schedule reminder email ] !//
        private void InspectionReminderEmail(string inspectionReminder)
        {
            List<InspectionReminderNotificationDBO> remindersList;

            // Create a database object for admin notifications to be viewed on the portal
            var osmRepo = new TaltetorRepo(connectionString);
            // The module id for "Inspections" is looked up once per call and attached to each
            // recorded notification.
            int intModuleId = osmRepo.GetMimetoModuleIdByModuleName("Inspections");
            // The list and dictionary are declared outside the loop, so when several reminders are
            // passed they collect entries across all of them.
            List<int> notficationUserIds = new List<int>(); // Collect user IDs who received notifications
            Dictionary<int, string> notificationMessage = new Dictionary<int, string>();

            // The first non-whitespace character decides the shape: '[' is read as an array, and
            // anything else is read as one object wrapped in a list.
            if (inspectionReminder.TrimStart().StartsWith("["))
            {
                // Parse as List<InspectionReminderNotificationDBO> if it starts with '['
                remindersList = JsonConvert.DeserializeObject<List<InspectionReminderNotificationDBO>>(inspectionReminder);
            }
            else
            {
                // Parse as InspectionReminderNotificationDBO and wrap it in a list
                var singleInspectionReminder = JsonConvert.DeserializeObject<InspectionReminderNotificationDBO>(inspectionReminder);
                remindersList = new List<InspectionReminderNotificationDBO> { singleInspectionReminder };
            }

            foreach (var reminder in remindersList)
            {
                string reportUrl = $"{reminder.InspectionId}?dlType=viewInspection&orgID={ reminder.OrganisationId }";
                // The deep link is built the same way as in InspectionReminderNotification.
                string deepLink = string.Format(PortalLink("INSPECTION_VIEW_LINK", reminder.OrganisationId), reportUrl);

                // Reminders without an email address are skipped, and nothing is recorded for
                // them.
                if (!string.IsNullOrWhiteSpace(reminder.Email))
                {
                    // Blank optional fields are replaced with "NA". DepartmentName is filled from
                    // SiteName, and Department from DepartmentName.
                    var emailParams = new
                    {
                        UserName = reminder.UserName,
                        InspectionName = reminder.InspectionName,
                        DueDate = reminder.DueDateFormatted,
                        URL = deepLink,
                        DepartmentName = string.IsNullOrWhiteSpace(reminder.SiteName) ? "NA" : reminder.SiteName,
                        InspectionUid = string.IsNullOrWhiteSpace(reminder.InspectionUid) ? "NA" : reminder.InspectionUid,
                        Department = string.IsNullOrWhiteSpace(reminder.DepartmentName) ? "NA" : reminder.DepartmentName,
                        Createdby = string.IsNullOrWhiteSpace(reminder.CreatedByName) ? "NA" : reminder.CreatedByName,
                        AssetName = string.IsNullOrWhiteSpace(reminder.AssetName) ? "NA" : reminder.AssetName,
                        InspectionStatusName = string.IsNullOrWhiteSpace(reminder.InspectionStatusName) ? "NA" : reminder.InspectionStatusName,
                        CreatedOn = reminder.CreatedOn,
                        InspectionType = string.IsNullOrWhiteSpace(reminder.InspectionType) ? "NA" : reminder.InspectionType
                    };
                    _objLogger.Info($"Email payload: {emailParams}");
                    _objLogger.Info($"## Sending inspection reminder email to: {reminder.Email} ##");

                    // The same ReminderTime rule as for WhatsApp applies: 0 selects the "before"
                    // template and subject, and anything else selects "after".
                    string template = reminder.ReminderTime == 0 
                        ? ConfigurationManager.AppSettings["INSPECTION_REMINDER_BEFORE_EMAIL_TEMPLATE"]
                        : ConfigurationManager.AppSettings["INSPECTION_REMINDER_AFTER_EMAIL_TEMPLATE"];

                    // The subject setting takes {0} as the inspection name and {1} as the
                    // formatted due date.
                    string subject = string.Format(
                        reminder.ReminderTime == 0
                        ? ConfigurationManager.AppSettings["INSPECTION_REMINDER_BEFORE_EMAIL_SUBJECT"]
                        : ConfigurationManager.AppSettings["INSPECTION_REMINDER_AFTER_EMAIL_SUBJECT"],
                        reminder.InspectionName,
                        reminder.DueDateFormatted);

                    // The sender mapping is looked up by organisation, and GetValueOrDefault
                    // yields the default value when the organisation has no entry.
                    var response = EmailHelper.SendEmail(template, subject, emailParams, reminder.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault(reminder.OrganisationId));
                    // A user counts as notified only when a response came back with isSent true.
                    // The rendered content is stored by user id, so a later entry for the same
                    // user replaces an earlier one.
                    if (response != null && response.isSent)
                    {
                        notficationUserIds.Add(reminder.UserId);
                        if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                        {
                            notificationMessage[reminder.UserId] = response.TemplateContent;
                        }
                    }

                    // The portal notification is recorded only once at least one send has
                    // succeeded. It receives the collected ids, messages, module id, the Email
                    // type, the first collected id and the deep link.
                    if (notficationUserIds.Any())
                    {
                        AddUserModuleNotificationHelper.AddUserModuleNotification(reminder.UserId,
                                                                                  reminder.InspectionId,
                                                                                  notficationUserIds,
                                                                                  notificationMessage,
                                                                                  intModuleId,
                                                                                  UserModuleNotificationType.Email,
                                                                                  notficationUserIds.FirstOrDefault(),
                                                                                  connectionString,
                                                                                  deepLink);
                    }
                }
            }
        }
        /// <summary>
        /// Sends an inspection reminder to every device registered to the reminder's user, with no
        /// event-based targeting. Any error is logged and swallowed.
        /// </summary>
        public void PushInspectionReminderNotification(InspectionReminderNotificationDBO reminder)
        {
            string title = string.Empty;
            string pushNotificationBody = string.Empty;
            List<UserDeviceDBO> userDeviceDBO = null;

            try
            {      
                //Get the Push notification subject
                title = ConfigurationManager.AppSettings["INSPECTION_REMINDER_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                // The subject setting takes {0} as the inspection UID.
                title = string.Format(title, reminder.InspectionUid);

                //Get the Push notification body
                pushNotificationBody = ConfigurationManager.AppSettings["INSPECTION_REMINDER_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                // The body setting takes {0} as the user name and {1} as the formatted due date.
                pushNotificationBody = string.Format(pushNotificationBody, reminder.UserName, reminder.DueDateFormatted);

                _objLogger.Debug("Obtaining UserDevices details for inspection reminder.");
                var userDeviceRepo = new UserDeviceRepo(_conn);
                //Fetch the user devices
                userDeviceDBO = userDeviceRepo.GetUserDevicesByUserIds(new List<int?> { reminder.UserId });
                // A user with no devices gets only a debug log line and no push.
                if (userDeviceDBO != null && userDeviceDBO.Count > 0)
                {
                    foreach (UserDeviceDBO userDevice in userDeviceDBO)
                    {
                        _objLogger.Debug($"Sending Push Notification for InspectionUid: {reminder.InspectionUid} and DeviceId: {userDevice.Id}");
                        // One send per device; its result is not checked here.
                        AwsHelper.SendNotificationForInspectionReminder(reminder, userDevice, pushNotificationBody, title, connectionString);
                    }
                } else
                {
                    _objLogger.Debug($"No UserDevices found for Inspection Reminder recipient UserId: {reminder.UserId}");
                }
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex, null, "PushInspectionReminderNotification");
            }
        }

        //! [ PTW pending-with reminder push notification ] !//
        /// <summary>
        /// Sends the pending-with reminder as a push notification to the devices of
        /// the user the PTW is currently pending with.
        /// </summary>
        public void SendPtwPendingWithReminderPushNotification(string eventName, string pendingWithRecordsJson)
        {
            // An empty or whitespace payload returns before anything is parsed or looked up.
            if (string.IsNullOrWhiteSpace(pendingWithRecordsJson))
            {
                PelrivoHelper.LogInfo("Pending-with reminder payload was empty. Nothing to dispatch.", null, nameof(SendPtwPendingWithReminderPushNotification));
                return;
            }

            List<PtwPendingWithReminderRecord> pendingWithRecords;
            try
            {
                // Malformed JSON is logged to the exception logger, and the method returns without
                // sending anything.
                pendingWithRecords = JsonConvert.DeserializeObject<List<PtwPendingWithReminderRecord>>(pendingWithRecordsJson);
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(ex, "Failed to deserialize PtwPendingWithRecords payload.");
                return;
            }

            // The JSON literal null and an empty array both end the call here.
            if (pendingWithRecords == null || !pendingWithRecords.Any())
            {
                PelrivoHelper.LogInfo("No pending-with reminder records to dispatch.", null, nameof(SendPtwPendingWithReminderPushNotification));
                return;
            }

            var userDeviceRepo = new UserDeviceRepo(_conn);

            // Each record is handled in its own try, so one failure does not stop the others.
            foreach (var record in pendingWithRecords)
            {
                try
                {
                    // A zero or negative user id means the permit is pending with nobody.
                    if (record.PendingWithUserId <= 0)
                    {
                        PelrivoHelper.LogInfo($"PTW {record.PermitToWorkUId}: no pending-with user; skipping push notification.", null, nameof(SendPtwPendingWithReminderPushNotification));
                        continue;
                    }

                    // Resolve the pending-with user's devices targeted for this event.
                    List<UserDeviceDBO> userDeviceDBOList;
                    // OrganisationId.Value throws for a record with no organisation; the catch
                    // below logs it and moves on to the next record.
                    userDeviceDBOList = GetTargetedUserDevices(eventName, record.OrganisationId.Value, new List<int?> { record.PendingWithUserId });
                    if (userDeviceDBOList == null || !userDeviceDBOList.Any())
                    {
                        PelrivoHelper.LogInfo($"PTW {record.PermitToWorkUId}: no registered devices for user {record.PendingWithUserId}; skipping push notification.", null, nameof(SendPtwPendingWithReminderPushNotification));
                        continue;
                    }

                    // The fallback subject is used when the setting is missing, with {0} as the
                    // permit UID.
                    string receiverMessageSubject = string.Format(
                        ConfigurationManager.AppSettings["PTW_PENDING_WITH_REMINDER_PUSH_SUBJECT"]
                            ?? "Permit To Work (UID: {0})",
                        record.PermitToWorkUId);

                    // The body receives the UID as {0} and ReminderInMinutes as {1}. string.Format
                    // ignores extra arguments, so the minutes appear only if the configured text
                    // contains {1}; the fallback text does not.
                    string receiverMessagebody = string.Format(
                        ConfigurationManager.AppSettings["PTW_PENDING_WITH_REMINDER_PUSH_BODY"]
                            ?? "Permit To Work (UID: {0}) has been pending with you. Please take the required action.",
                        record.PermitToWorkUId,
                        record.ReminderInMinutes);

                    NotificationDBO notificationObj = new NotificationDBO
                    {
                        Description = receiverMessagebody
                    };

                    // Unlike the device lookup above, a missing organisation id becomes 0 here.
                    PushNotificationProperties notificationProperties = new PushNotificationProperties
                    {
                        PermitToWorkId = record.PtwId ?? (long?)null,
                        OrganisationId = record.OrganisationId??0,
                        NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
                    };

                    // Each device is sent to separately, and its result is logged with the device
                    // id and the user id.
                    foreach (UserDeviceDBO userDeviceDBO in userDeviceDBOList)
                    {
                        bool pushSent = AwsHelper.SendAppNotification(userDeviceDBO, notificationObj, receiverMessageSubject, connectionString, notificationProperties);
                        PelrivoHelper.LogInfo($"PTW {record.PermitToWorkUId}: pending-with push to device {userDeviceDBO.Id} for user {record.PendingWithUserId} - {(pushSent ? "sent" : "failed")}.", null, nameof(SendPtwPendingWithReminderPushNotification));
                    }
                }
                catch (Exception ex)
                {
                    // The null-conditional access keeps this log line from throwing again when the
                    // record itself is a null array element.
                    _exceptionLogger.Error(ex, $"Failed to dispatch pending-with reminder for PTW {record?.PermitToWorkUId}.");
                }
            }
        }
    }
}

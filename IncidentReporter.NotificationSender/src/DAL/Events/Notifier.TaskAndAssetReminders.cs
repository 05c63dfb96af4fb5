/*
 * Sends WhatsApp, email and push notifications for permits to work, task reminders, asset
 * certification reminders, contract expiries, permit consent requests, task status changes and
 * inspection updates. Most public entry points take a JSON string, deserialize it into records
 * and, for each record and recipient, build an anonymous payload that is passed to WhatsappHelper,
 * EmailHelper or AwsHelper. For permit closures and task reminders, emails whose response reports
 * isSent are collected by user id with any returned template content, then recorded through
 * AddUserModuleNotificationHelper under a module id looked up by module name. Portal links come
 * from PortalLink settings per organisation, and the email sender address comes from
 * organisationEmailFromMappings keyed by organisation id.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;

#pragma warning disable CS0162 // Unreachable code detected

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Loops over the users and sends the closure WhatsApp message and/or email according to
        /// the permit's communication preference. It then writes one notification record for all
        /// users whose email was reported as sent. user.Id and user.OrganisationId must have
        /// values, because .Value is read on them when an email is sent.
        /// </summary>
        private void SendClosureNotificationThroughWhatsappAndEmail(List<UserDBO> usersList, PermitToWorkDBO permitToWork, PtwPreferences preference, string link, string emailTemplate, string emailClosureFormat)
        {
            TaltetorRepo _taltetorRepo = new TaltetorRepo(connectionString);
            // The module id is looked up once per call and only used in the single record call
            // after the loop.
            int ModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Permit to work");
            // The id list and the body dictionary grow across the whole loop. If the same user
            // appears twice, the id is added twice, while the dictionary keeps only the last
            // template content for that id.
            List<int> UserModuleNotificationUserIds = new List<int>();
            Dictionary<int, string> TemplateContentBodies = new Dictionary<int, string>();
            foreach (var user in usersList)
            {
                // The country code is joined to the WhatsApp number, or to the mobile number when
                // the WhatsApp number is blank, and every "+" is removed; for example "+44" and
                // "7700900" give "447700900".
                string whatsappnumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") :
                                          (user.CountryCode + user.MobileNumber).Replace("+", "");

                // The email branch is nested inside this check as well, so a user whose joined
                // number comes out blank gets neither WhatsApp nor email.
                if (!string.IsNullOrWhiteSpace(whatsappnumber))
                {
                    // The same payload serves both channels. A null start date stays null, and a
                    // blank work location becomes a single space rather than an empty value.
                    var messagePayload = new
                    {
                        PermitToWorkUID = permitToWork.PermitToWorkUId,
                        PermitToWorkStartDate = permitToWork.PermitToWorkStartDate?.ToString(ConfigurationManager.AppSettings["PTW_START_DATE_FORMAT"]),
                        JobType = permitToWork.StringJobTypeNames,
                        SiteName = permitToWork.SiteName,
                        WorkLocation = !string.IsNullOrWhiteSpace(permitToWork.WorkLocation) ? permitToWork.WorkLocation : " ",
                        StatusText = "Ready for closure",
                        Link = link
                    };
                    _objLogger.Debug("Sending whatsapp notification for closure signature to " + whatsappnumber);
                    // A null PreferredCommunication counts as WhatsApp enabled, while email below
                    // needs an explicit Email == true. With no preference object, only WhatsApp is
                    // sent.
                    if (preference.PreferredCommunication == null || preference.PreferredCommunication.Whatsapp == true)
                    {
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_closure_template.ToString(), messagePayload, whatsappnumber);
                    }
                    if ((preference.PreferredCommunication != null && preference.PreferredCommunication.Email == true) && (!string.IsNullOrWhiteSpace(user.Email)))
                    {
                        _objLogger.Debug("Sending email notification for closure signature to " + user.Email);
                        // The configured subject format receives the permit UId as {0}. The sender
                        // address is the mapping for the user's organisation, or the dictionary
                        // default when no mapping exists.
                        ResponseDBO response= EmailHelper.SendEmail(emailTemplate, string.Format(emailClosureFormat, permitToWork.PermitToWorkUId), messagePayload, user.Email, organisationFromAddress:organisationEmailFromMappings.GetValueOrDefault(user.OrganisationId.Value));
                        // Only a non-null response with isSent set counts as delivered. Blank
                        // template content still records the user id but adds no body entry.
                        if (response !=null && response.isSent) 
                        { 
                            UserModuleNotificationUserIds.Add(user.Id.Value);
                            if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                            { TemplateContentBodies[user.Id.Value] = response.TemplateContent; }
                        }
                    }
                }
            }
            // Nothing is recorded when no email succeeded. Otherwise one call covers the whole
            // batch, and the first collected user id is passed as the extra argument.
            if (UserModuleNotificationUserIds.Any())
            { AddUserModuleNotificationHelper.AddUserModuleNotification(permitToWork.OrganisationId.Value, permitToWork.Id.Value,UserModuleNotificationUserIds, TemplateContentBodies, ModuleId, UserModuleNotificationType.Email, UserModuleNotificationUserIds.FirstOrDefault(), connectionString, link); }
        }

        /// <summary>
        /// Formats the push subject and body once with the permit UId as {0} and shares one
        /// NotificationDBO and one properties object across every device. Null device entries are
        /// logged and skipped. permitToWork.Id and OrganisationId must have values.
        /// </summary>
        private void SendClosureNotificationThroughPushNotification(List<UserDeviceDBO> userDevices, PermitToWorkDBO permitToWork, string pushSubject, string pushBody, string link)
        {
            _objLogger.Debug("Executing sending push notification to signature users for closure");
            NotificationDBO notification = new NotificationDBO();
            PelrivoHelper.LogInfo(" # Push Subject for closure ptw " + permitToWork.PermitToWorkUId);
            PelrivoHelper.LogInfo("# Preparing notification body #");
            // string.Format reassigns the parameters, so the templates must contain only a {0}
            // placeholder (or none). A higher index throws a FormatException here.
            pushSubject = string.Format(pushSubject, permitToWork.PermitToWorkUId);
            pushBody = string.Format(pushBody, permitToWork.PermitToWorkUId);
            notification.Description = pushBody;
            notification.LinkUrl = link;
            PushNotificationProperties notificationProperties = new PushNotificationProperties()
            {
                PermitToWorkId = permitToWork.Id.Value,
                OrganisationId = permitToWork.OrganisationId.Value,
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
            };
            foreach (UserDeviceDBO userDevice in userDevices)
            {
                PelrivoHelper.LogInfo("# Checking for device existence #");
                if (userDevice != null)
                {
                    PelrivoHelper.LogInfo("# User device exists #");
                    _objLogger.Debug("Sending notification for permit to work: " + permitToWork.PermitToWorkUId);
                    // The send result is only logged, so a failed device does not stop the
                    // remaining devices from being tried.
                    if (AwsHelper.SendAppNotification(userDevice, notification, pushSubject, connectionString, notificationProperties))
                    {
                        PelrivoHelper.LogInfo("# Push notification sent #");
                    }
                    else
                    {
                        PelrivoHelper.LogInfo("# Push notification did not send #");
                    }
                }
                else
                {
                    PelrivoHelper.LogInfo("# No device exists #");
                }
            }
        }

        /// <summary>
        /// Handles a JSON array of task reminders; an empty array sends nothing. For each reminder
        /// it sends WhatsApp, email and push independently, each gated by its own flag, so one
        /// reminder can produce up to three messages.
        /// </summary>
        public void TaskReminderNotification(string taskReminder)
        {
            List<TaskReminderNotificationDBO> taskReminders = JsonConvert.DeserializeObject<List<TaskReminderNotificationDBO>>(taskReminder);
            foreach (var reminder in taskReminders)
            {
                // A new repository is created for every reminder. Its custom module name falls
                // back to "Task" only when the lookup returns null.
                TaltetorRepo _taltetorRepo = new TaltetorRepo(connectionString);
                // query override /custom name
                string moduleName = _taltetorRepo.GetCustomNameForModuleByModuleName(reminder.OrganisationId, "Tasks") ?? "Task";

                // The TASK_VIEW_LINK format receives the task id as {0} and this query fragment as
                // {1}; for organisation 12 and task 345 these are 345 and "&orgID=12".
                string querypara = string.Format("&orgID={0}", reminder.OrganisationId);
                string taskLink = string.Format(PortalLink("TASK_VIEW_LINK", reminder.OrganisationId), reminder.TaskId, querypara);
                // Both the flag and a non-blank WhatsApp number are required; the country code is
                // not checked and is joined with "+" removed when sending.
                if (reminder.WhatsAppFlag && !string.IsNullOrWhiteSpace(reminder.WhatsAppNumber))
                {
                    var messagePayload = new
                    {
                        Name = reminder.FirstName,
                        TaskUID = reminder.TaskUid,
                        DueDate = string.IsNullOrWhiteSpace(reminder.DueDateFormatted) ? "N/A" : reminder.DueDateFormatted,
                        Link = taskLink,
                        ModuleCustomName = moduleName
                    };
                    _objLogger.Info($"Message payload: {messagePayload}");
                    _objLogger.Info("## Sending WhatsApp notification to: " + reminder.CountryCode + reminder.WhatsAppNumber + " ##");
                    // A ReminderTime of 0 selects the "before" template, and any other value
                    // selects the "after" template. The same rule chooses the email templates in
                    // TaskReminderEmail.
                    WhatsappHelper.SendWhatsAppMessage(reminder.ReminderTime == 0 ? WhatsAppEvents.telmevo_task_reminder_before_template_v3.ToString() : WhatsAppEvents.telmevo_task_reminder_after_template_v3.ToString(), messagePayload, (reminder.CountryCode + reminder.WhatsAppNumber).Replace("+", ""));
                }
                if (reminder.EmailFlag)
                {
                    // The single reminder is serialized back to a JSON object, which
                    // TaskReminderEmail reads as a one-item list because the text does not start
                    // with "[". The email path uses reminder.ModuleName rather than the moduleName
                    // looked up above.
                    TaskReminderEmail(JsonConvert.SerializeObject(reminder));
                }
                if (reminder.NotificationFlag)
                {
                    // Push runs inside its own try/catch, so a failure there is logged and the
                    // loop moves on to the next reminder.
                    PushTaskReminderNotification(reminder);
                }
            }

        }

        /// <summary>
        /// Accepts either a JSON array or a single JSON object of task reminders and emails each
        /// reminder that has an address. Successful sends are recorded against the "Tasks" module.
        /// </summary>
        private void TaskReminderEmail(string taskReminder)
        {
            List<TaskReminderNotificationDBO> taskReminders;
            TaltetorRepo _taltetorRepo = new TaltetorRepo(connectionString);
            int ModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Tasks");
            List<int> UserModuleNotificationUserIds = new List<int>();
            Dictionary<int, string> TemplateContentBodies = new Dictionary<int, string>();
            // Leading whitespace is ignored when testing for an array, so " [ ... ]" is still read
            // as a list; any other text is parsed as one object.
            if (taskReminder.TrimStart().StartsWith("["))
            {
                taskReminders = JsonConvert.DeserializeObject<List<TaskReminderNotificationDBO>>(taskReminder);
            }
            else
            {
                TaskReminderNotificationDBO reminder = JsonConvert.DeserializeObject<TaskReminderNotificationDBO>(taskReminder);
                taskReminders = new List<TaskReminderNotificationDBO> { reminder };
            }
            foreach (TaskReminderNotificationDBO reminder in taskReminders)
            {
                // Same link construction as TaskReminderNotification: task id as {0} and
                // "&orgID=<id>" as {1}.
                string querypara = string.Format("&orgID={0}", reminder.OrganisationId);
                string taskLink = string.Format(PortalLink("TASK_VIEW_LINK", reminder.OrganisationId), reminder.TaskId, querypara);
                if (!string.IsNullOrWhiteSpace(reminder.Email))
                {
                    // use the custom module name if one was sent, otherwise "Task"
                    string moduleName = string.IsNullOrWhiteSpace(reminder.ModuleName) ? "Task" : reminder.ModuleName;
                    var messagePayload = new
                    {
                        Name = reminder.FirstName,
                        TaskUID = reminder.TaskUid,
                        DueDate = string.IsNullOrWhiteSpace(reminder.DueDateFormatted) ? "N/A" : reminder.DueDateFormatted,
                        Link = taskLink,
                        ModuleCustomName = moduleName
                    };
                    _objLogger.Info($"Email payload: {messagePayload}");
                    _objLogger.Info("## Sending task reminder email to: " + reminder.Email + " ##");
                    // A ReminderTime of 0 picks the BEFORE template and subject settings; any
                    // other value picks the AFTER settings.
                    string template = reminder.ReminderTime == 0 ? ConfigurationManager.AppSettings["TASK_REMINDER_BEFORE_EMAIL_TEMPLATE"] : ConfigurationManager.AppSettings["TASK_REMINDER_AFTER_EMAIL_TEMPLATE"];
                    string subjectTemplate = reminder.ReminderTime == 0 ? ConfigurationManager.AppSettings["TASK_REMINDER_BEFORE_EMAIL_SUBJECT"] : ConfigurationManager.AppSettings["TASK_REMINDER_AFTER_EMAIL_SUBJECT"];
                    string dueDateResult = string.IsNullOrWhiteSpace(reminder.DueDateFormatted) ? "N/A" : reminder.DueDateFormatted;
                    // The subject format receives the module name as {0}, the task UId as {1} and
                    // the due date or "N/A" as {2}.
                    string subject = string.Format(subjectTemplate, moduleName, reminder.TaskUid, dueDateResult);
                    ResponseDBO TemplateData = EmailHelper.SendEmail(template, subject, messagePayload, reminder.Email, organisationFromAddress:organisationEmailFromMappings.GetValueOrDefault(reminder.OrganisationId));
                    if (TemplateData != null && TemplateData.isSent)
                    {                  
                        // The list and dictionary are not reset between reminders. If reminders
                        // for users 5 and 9 both send, the second record call passes ids [5, 9]
                        // with the second reminder's task id and organisation.
                        UserModuleNotificationUserIds.Add(reminder.UserId);
                        if(!string.IsNullOrWhiteSpace(TemplateData.TemplateContent)) 
                        { TemplateContentBodies[reminder.UserId] = TemplateData.TemplateContent; }
                    }
                    // This check runs after every reminder that has an email address, including
                    // one whose own send failed, as long as an earlier reminder in the same call
                    // succeeded.
                    if (UserModuleNotificationUserIds.Any()) 
                    { AddUserModuleNotificationHelper.AddUserModuleNotification(reminder.OrganisationId, reminder.TaskId, UserModuleNotificationUserIds, TemplateContentBodies, ModuleId, UserModuleNotificationType.Email,  UserModuleNotificationUserIds.FirstOrDefault(), connectionString, taskLink); }
                }
            }
        }
        /// <summary>
        /// Sends a task reminder push to every registered device of the reminder's user. Any
        /// exception, including a missing or badly formed template setting, is logged by LogError
        /// and not rethrown.
        /// </summary>
        public void PushTaskReminderNotification(TaskReminderNotificationDBO taskReminder)
        {
            string notificationSubject = string.Empty, notificationBody = string.Empty;
            List<UserDeviceDBO> userDevices = null;
            try
            {
                notificationSubject = ConfigurationManager.AppSettings["TASK_REMINDER_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                // The subject template receives the task UId as {0}, and the body template below
                // receives the first name as {0} and the formatted due date as {1}.
                notificationSubject = string.Format(notificationSubject, taskReminder.TaskUid);
                notificationBody = ConfigurationManager.AppSettings["TASK_REMINDER_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                notificationBody = string.Format(notificationBody, taskReminder.FirstName, taskReminder.DueDateFormatted);

                _objLogger.Debug("Obtaining UserDevices details.");
                // Devices are loaded through the _conn connection, while the other repositories in
                // this method group use connectionString.
                UserDeviceRepo userDeviceRepo = new UserDeviceRepo(_conn);
                userDevices = userDeviceRepo.GetUserDevicesByUserIds(new List<int?>() { taskReminder.UserId });
                // A null result and an empty list are handled the same way and only produce a
                // debug log.
                if (userDevices != null && userDevices.Count > 0)
                {
                    foreach (UserDeviceDBO device in userDevices)
                    {
                        _objLogger.Debug($"Sending Push Notification for TaskUid: {taskReminder.TaskUid} and DeviceId: {device.Id}");
                        AwsHelper.SendNotificationForTaskReminder(taskReminder, device, notificationBody, notificationSubject, connectionString);
                    }
                }
                else
                    _objLogger.Debug($"No UserDevices found for Task Reminder recipient UserId: {taskReminder.UserId}");
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Emails every user holding one of the organisation's configured reminder roles once per
        /// certification reminder, so 3 users and 2 reminders give 6 emails. It is async void, and
        /// the whole body is wrapped so that exceptions are logged instead of thrown.
        /// </summary>
        public async void AssetCertificationReminderNotification(string notificationData, long organisationId)
        {
            try
            {
                var reminders = JsonConvert.DeserializeObject<List<CertificationReminderDetails>>(notificationData);
                // reminders.Count is read before any null check; a JSON "null" payload throws here
                // and ends in the catch below.
                _objLogger.Info($"Starting AssetCertificationReminderNotification for org {organisationId} with {reminders.Count} reminders.");

                var userRepo = new UsersRepo(connectionString);
                var orgRepo = new OrganisationRepo(connectionString);

                // 1. Fetch Org Preferences
                var orgPreferences = await orgRepo.GetOrganisationPreferences((int)organisationId);
                // Missing preferences or empty PageFlags end the run without a log entry, unlike
                // the missing-roles case below.
                if (orgPreferences == null || string.IsNullOrWhiteSpace(orgPreferences.PageFlags))
                {
                    return;
                }

                // PageFlags must be a JSON array of objects. Only the first object with an
                // AssetCertificationReminderRoles key is used, and later objects with the same key
                // are ignored.
                var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferences.PageFlags);
                var assetCertSettings = pageFlags.FirstOrDefault(p => p.ContainsKey("AssetCertificationReminderRoles"));

                if (assetCertSettings == null || assetCertSettings["AssetCertificationReminderRoles"] == null)
                {
                    _objLogger.Warn($"No roles configured for AssetCertificationReminderRoles in Org: {organisationId}");
                    return;
                }

                // Extract roles stored as an array of ints
                var roleIdsJson = assetCertSettings["AssetCertificationReminderRoles"];
                // The dictionary value is a JSON token, so it is turned into a JArray and each
                // element is cast to int. A non-array value or a non-numeric element throws and is
                // handled by the catch.
                var targetRoles = JArray.FromObject(roleIdsJson).Select(r => (int)r).ToList();

                // 2. Fetch users with relevant roles of the org
                var assignedUsers = userRepo.GetUsersByOrganisationAndRole((int)organisationId, targetRoles);

                // A null or empty user list ends the run quietly.
                if (assignedUsers == null || !assignedUsers.Any())
                {
                    return;
                }

                _objLogger.Info($"Found {assignedUsers.Count} users matching roles {string.Join(",", targetRoles)} for AssetCertificationReminder in org {organisationId}.");

                var orgName = orgRepo.GetOrganisationName((int)organisationId);
                var org = GetOrganisation(orgRepo, organisationId);
                string emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
                // Asset links are made as base URL + "/" + the path format with the organisation
                // id as {0} and the asset id as {1}; for organisation 7 and asset 42, the default
                // path becomes "#/assets/edit/7/42?dlType=asset".
                string baseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", organisationId);

                var template = ConfigurationManager.AppSettings["ASSET_CERTIFICATION_REMINDER_EMAIL_TEMPLATE"];
                // The subject and link path have built-in defaults when the settings are missing;
                // the template setting has none.
                var subject = ConfigurationManager.AppSettings["ASSET_CERTIFICATION_REMINDER_EMAIL_SUBJECT"] ?? "Asset Certification Renewal Reminder";
                // Default URL format
                var assetLinkFormat = ConfigurationManager.AppSettings["ASSET_DETAILS_URL_PATH"] ?? "#/assets/edit/{0}/{1}?dlType=asset";
                foreach (var user in assignedUsers)
                {
                    // Users without an email address are skipped entirely; there is no WhatsApp or
                    // push fallback in this method.
                    if (!string.IsNullOrWhiteSpace(user.Email))
                    {
                        foreach (var reminder in reminders)
                        {
                            string assetLink = baseUrl + "/" + string.Format(assetLinkFormat, organisationId, reminder.AssetId);

                            // Name falls back to FirstName only when DisplayName is null, so an
                            // empty DisplayName is kept. DueDate uses a day-abbreviated
                            // month-four-digit year pattern in the current culture.
                            var messagePayload = new
                            {
                                Name = user.DisplayName ?? user.FirstName,
                                OrganisationName = orgName,
                                CertificateName = reminder.CertificateName,
                                AssetName = reminder.AssetName,
                                SubAssetName = reminder.UniqueAssetId,
                                DueDate = reminder.DueDate.ToString("dd-MMM-yyyy"),
                                Link = assetLink,
                                EmailFooter = emailFooter
                            };

                            _objLogger.Info($"Sending AssetCertificationReminder to {user.Email} for asset {reminder.AssetId}.");
                            // The send result is not checked and no notification record is
                            // written, unlike the task reminder emails.
                            EmailHelper.SendEmail(template, subject, messagePayload, user.Email, "",organisationFromAddress:organisationEmailFromMappings.GetValueOrDefault((int)organisationId));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// This is async void and has no try/catch. An exception here escapes to the
        /// synchronisation context instead of being logged.
        /// </summary>
        public async void ContractExpiryNotification(string ContractExpiryNotification)
        {
            // Deserializes the contract list and, for each entry, awaits the user's details and
            // sends one WhatsApp reminder; no email or push is sent here.
            List<UserContractDetails> users = JsonConvert.DeserializeObject<List<UserContractDetails>>(ContractExpiryNotification);
            var _userRepo = new UsersRepo(connectionString);
            var _orgRepo = new OrganisationRepo(connectionString);
            foreach (var ContractUser in users)
            {
                // Each user is awaited in turn, so reminders go out one after another in list
                // order.
                var userDetails = await _userRepo.GetUserDetailsByUserIdAndOrgId(ContractUser.UserId, ContractUser.OrganisationId);
                var orgName = _orgRepo.GetOrganisationName(ContractUser.OrganisationId);
                // Only the WhatsApp number is checked, and there is no fallback to a mobile number
                // as in the permit and inspection methods. The country id is joined in front of it
                // with "+" removed.
                if (userDetails != null && !string.IsNullOrWhiteSpace(userDetails.WhatsAppNumber))
                {
                    var messagePayload = new
                    {
                        Name = userDetails.UserDisplayName,
                        OrganisationName = orgName,
                        ExpiryDate = ContractUser.ContractExpiresOn
                    };
                    _objLogger.Info($"Message payload: {messagePayload}");
                    _objLogger.Info("## Sending WhatsApp notification to: " + userDetails.CountryId + userDetails.WhatsAppNumber + " ##");
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.contractor_reminder_template.ToString(), messagePayload, (userDetails.CountryId + userDetails.WhatsAppNumber).Replace("+", ""));
                }
            }
        }

        /// <summary>
        /// Initializes the Twilio client with the stored credentials, then sends a WhatsApp consent
        /// request to each involved user. For each message that comes back with an id, it stores a
        /// conversation row linking the message to the user and permit.
        /// </summary>
        public void SendNotificationToAskUserConsent(string twiWhatsappNumber, string userIds, string ptwId, string ptwUid, string date, string jobType, string site, string workLocation)
        {
            WhatsAppRepo _whatsapp = new WhatsAppRepo(_conn);
            PtwRepo _ptwRepo = new PtwRepo(_conn);
            TwilioClient.Init(_accountSid, _authToken);
            // Convert the string to a List<int?>
            List<int?> UserIds = JsonConvert.DeserializeObject<List<int?>>(userIds);
            List<OtherUsers> users = _ptwRepo.GetPtwUsersInvolvedById(UserIds);
            foreach (OtherUsers user in users)
            {
                // Only null values are rejected; empty strings pass and produce a "whatsapp:"
                // address made only from what is present.
                if (user.CountryCode != null && user.UserMobileNumber != null)
                {
                    string name = user.UserName;
                    // Unlike the helper-based sends, the "+" is kept here, because the number goes
                    // straight into a Twilio PhoneNumber with the "whatsapp:" prefix.
                    string mobileNumber = user.CountryCode + user.UserMobileNumber;

                    var badge = new CreateMessageOptions(new PhoneNumber("whatsapp:" + mobileNumber))
                    {
                        From = new PhoneNumber("whatsapp:" + twiWhatsappNumber),
                        ContentSid = ConfigurationManager.AppSettings["TWILIO_USER_CONSENT_TEMPLATE_SID"]
                    };
                    // The content template variables are numbered 1 to 7: name, permit UId, date,
                    // job type, site, work location and permit id, in that order.
                    badge.ContentVariables = "{\"1\": \"" + name + "\", \"2\": \"" + ptwUid + "\", \"3\": \"" + date + "\", \"4\": \"" + jobType + "\", \"5\": \"" + site + "\", \"6\": \"" + workLocation + "\", \"7\": \"" + ptwId + "\"}";

                    //Send the message using twilio and get the message conversation SID
                    string label = WhatsappHelper.SendWhatsAppMessageUsingTwilio(badge);
                    // store body of the message in database
                    string body = "Hi " + name + ",\nYou have been added to the following work permit in TELMEVO.\nPTW ID: " + ptwUid + "\nDate: " + date + "\nJob Type: " + jobType + "\nProject/Site: " + site + "\nWork Location: " + workLocation + "\n\nPlease confirm your consent to proceed.";

                    // A null id means nothing is stored for that user. The text saved as
                    // MessageText is the local copy built above, not something read back from
                    // Twilio.
                    if (label != null)
                    {
                        Conversation conversation = new Conversation
                        {
                            MessageSid = label,
                            UserInvolvedId = user.UserInvolvedId,
                            PtwId = Convert.ToInt32(ptwId),
                            MessageText = body
                        };
                        //Create conversation in alratec_whatsapp_conversation
                        _whatsapp.CreateConversation(conversation);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one WhatsApp status update to the task owner. mobileNumber is passed as given,
        /// with no country code joined and no "+" removed.
        /// </summary>
        public void SendTaskStatusUpdateNotificationToTaskOwner(long taskId, string taskOwner, string newStatus, string modifiedBy, string taskUid, string taskTitle, string taskDescription, string priority, string dueDate, string mobileNumber, string taskModuleCustomName, long organisationId)
        {
            string querypara = string.Format("&orgID={0}", organisationId);
            // The link is built the same way as for task reminders: task id as {0} and
            // "&orgID=<id>" as {1}.
            string taskLink = string.Format(PortalLink("TASK_VIEW_LINK", organisationId), taskId, querypara);
            if (!string.IsNullOrWhiteSpace(mobileNumber))
            {
                // Blank title, description and due date become "N/A"; the owner, status, modifier
                // and priority are sent as they are.
                var messagePayload = new
                {
                    TaskOwner = taskOwner,
                    NewStatus = newStatus,
                    ModifiedBy = modifiedBy,
                    TaskUid = taskUid,
                    TaskTitle = string.IsNullOrWhiteSpace(taskTitle) ? "N/A" : taskTitle,
                    TaskDescription = string.IsNullOrWhiteSpace(taskDescription) ? "N/A" : taskDescription,
                    Priority = priority,
                    DueDate = string.IsNullOrWhiteSpace(dueDate) ? "N/A" : dueDate,
                    TaskLink = taskLink,
                    ModuleCustomName = taskModuleCustomName
                };
                PelrivoHelper.LogInfo($"Message payload: {messagePayload}");
                PelrivoHelper.LogInfo("## Sending WhatsApp notification to: " + mobileNumber + " ##");
                WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.task_update_status_template_v3.ToString(), messagePayload, mobileNumber);
            }
        }

        /// <summary>
        /// Notifies each active associated user by WhatsApp and by email independently, then sends
        /// one push notification through SendInspectionPushNotifications. inspectionId must be
        /// numeric and the organisation must load, because both are used without checks near the
        /// end.
        /// </summary>
        public void SendNotificationForInspectionUpdate(string userIds, string inspectionUID, string name, string site, string inspectedBy, string inspectedOn, string inspectionId, long organisationId)
        {
            var _userRepo = new UsersRepo(connectionString);
            var _userDeviceRepo = new UserDeviceRepo(connectionString);

            // The INSPECTION_VIEW_LINK format receives this whole string as {0}; inspection 88 in
            // organisation 7 gives "88?dlType=viewInspection&orgID=7".
            string querypara = $"{inspectionId}?dlType=viewInspection&orgID={organisationId}";
            string inspectionLink = string.Format(PortalLink("INSPECTION_VIEW_LINK", organisationId), querypara);

            var associatedUsersIds = JsonConvert.DeserializeObject<List<int?>>(userIds);
            // The filtered id list replaces the parsed one, and it is reused for both the detail
            // lookup and the push recipients.
            associatedUsersIds = GetActiveUserIdsForOrganisation(associatedUsersIds, (int)organisationId);
            var associatedUsers = _userRepo.GetUserDetailsByIds(associatedUsersIds);
            // The organisation load is awaited synchronously. A null org only yields a null footer
            // here, but org.OrganisationName is dereferenced when the push is sent.
            var org = _organisationRepo.GetOrgById((int)organisationId).GetAwaiter().GetResult();
            string emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
            
            foreach (var user in associatedUsers)
            {
                // Same number rule as the permit closure: WhatsApp number, else mobile number,
                // with the country code joined in front and "+" removed.
                string whatsappnumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") :
                                         (user.CountryCode + user.MobileNumber).Replace("+", "");
                // The display name falls back to "First Last" when either part is non-blank,
                // keeping the separating space, so FirstName "Ana" with a null LastName gives "Ana
                // ". When all parts are blank, it becomes "User".
                string userDisplayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : 
                                         (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName)) ? (user.FirstName + " " + user.LastName) : "User";
                _objLogger.Debug($"Executing sending notification to associated user through whatsapp");
                if (!string.IsNullOrWhiteSpace(whatsappnumber))
                {
                    var messagePayload = new
                    {
                        AssociatedUser = userDisplayName,
                        InspectionTitle = inspectionUID,
                        CheckSheet = name,
                        Site = site,
                        InspectedBy = inspectedBy,
                        InspectedOn = inspectedOn,
                        Link = inspectionLink,
                        EmailFooter = emailFooter
                    };

                    _objLogger.Debug("Sending notifications for inspection status update to associated user" + user.Id.ToString());
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_inspection_assigned_template_v1.ToString(), messagePayload, whatsappnumber);
                }

                _objLogger.Info($"Executing email notifications to Users about inspection update");
                // The email is independent of the WhatsApp branch, so a user with an address but
                // no phone number still receives it.
                if (!string.IsNullOrWhiteSpace(user.Email))
                {
                    var emailmessagePayload = new
                    {
                        AssociatedUser = userDisplayName,
                        InspectionTitle = inspectionUID,
                        CheckSheet = name,
                        Site = site,
                        InspectedBy = inspectedBy,
                        InspectedOn = inspectedOn,
                        Link = inspectionLink,
                        EmailFooter = emailFooter
                    };

                    _objLogger.Info("Sending Inspection update email to user: " + user.Email);
                    var template = ConfigurationManager.AppSettings["INSPECTION_UPDATE_EMAIL_TEMPLATE"];
                    // The subject format receives the inspection UId as {0}; the send result is
                    // not checked and no record is written.
                    var subject = string.Format(ConfigurationManager.AppSettings["INSPECTION_UPDATE_EMAIL_SUBJECT"], inspectionUID);
                    EmailHelper.SendEmail(template, subject, emailmessagePayload, user.Email, "", organisationFromAddress:organisationEmailFromMappings.GetValueOrDefault((int)organisationId));
                }
            }

            //Push notification code
            NotificationDBO notification = new NotificationDBO();
            string notificationSubject = ConfigurationManager.AppSettings["INSPECTION_UPDATE_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string notificationBody = ConfigurationManager.AppSettings["INSPECTION_UPDATE_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            PelrivoHelper.LogInfo("# Preparing push notification body for inspection update #");
            // The push subject receives the inspection UId as {0}, and the body receives the UId
            // as {0} and the site as {1}.
            notificationSubject = string.Format(notificationSubject, inspectionUID);
            notificationBody = string.Format(notificationBody, inspectionUID, site);
            notification.Description = notificationBody;
            notification.LinkUrl = inspectionLink;

            // Set notification properties
            var notificationProperties = new PushNotificationProperties();
            notificationProperties.NotificationType = NotificationType.NEW_INSPECTION_CREATED;
            notificationProperties.OrganisationId = (int)organisationId;
            notificationProperties.InspectionId = Convert.ToInt32(inspectionId);
            // TitleOverride carries the already formatted subject to the push helper. The type is
            // NEW_INSPECTION_CREATED even though this path is for updates, and the event name
            // passed below is NOTIFICATION_FOR_INSPECTION_UPDATE.
            notificationProperties.TitleOverride = notificationSubject;

            // Now call the helper method with all the prepared data
            SendInspectionPushNotifications(
                NotificationEvents.NOTIFICATION_FOR_INSPECTION_UPDATE.ToString(),
                associatedUsersIds,
                (int)organisationId,
                org.OrganisationName,
                notification,
                notificationProperties
            );
        }
    }
}

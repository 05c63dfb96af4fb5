/*
 * Sends WhatsApp, e-mail and push notifications for two permit-to-work validation events: a
 * validation being requested, and a validation being approved. Each method parses JSON lists of
 * user ids and the channel preferences, keeps only the assigned users who are active in the
 * organisation, and loads their details. It then messages each user with status wording taken from
 * the optional custom-status JSON or from built-in defaults. Users whose e-mail was accepted are
 * written in one batch record after the loop. Push notifications then go to the devices found for
 * the union of the id lists, a union built before the active-user filter, all with one shared
 * subject and body.
 */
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
        // Send a notification to all issuers when a approver requests for validatation for a particular PTW
        public void SendNotificationOfValidationRequestedToAllExceptRequester(string eventName, long ptwId, string stringUserIds, string stringPrevStateUserIds,
                                string stringReceiveAllPtwUserIds, long orgId, string siteName, string jobType, string statusChangeUserDisplayName, string requestedOnTime,
                                string permitToWorkUId, string forDate, string workLocation, string assignToUserDisplayName, string nextStatus, string modeOfNotifications, string customStatusJson)
        {
            //Initialise Repo
            var PtwRepo = new PtwRepo(connectionString);
            var UserRepo = new UsersRepo(connectionString);
            var UserDeviceRepo = new UserDeviceRepo(connectionString);

            // Null preferences, as from the JSON text "null", leave WhatsApp on and e-mail off in
            // the checks below; a null string argument makes DeserializeObject throw before
            // anything is sent.
            PreferredCommunication modeOfNotificationList = JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications);
            var assignedToUsers = DeserializeUserIds(stringUserIds);
            var prevStatusUsers = DeserializeUserIds(stringPrevStateUserIds);
            // The lists feed different channels: only the assigned list reaches WhatsApp and
            // e-mail, while all three are merged for push.
            var receiveAllPtwNotifyUsers = DeserializeUserIds(stringReceiveAllPtwUserIds);

            // Combining assigned to users with users whose preference are set for getting the notifications related to PTWs.
            List<int?> combinedUsers = assignedToUsers.Union(prevStatusUsers.Union(receiveAllPtwNotifyUsers)).ToList();

            //Get Mimeto module Id for permit to work
            var mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Permit to work");

            //Get Active user Ids
            assignedToUsers = GetActiveUserIdsForOrganisation(assignedToUsers, (int)orgId);

            //Get User Details to send Notification
            var assignedToUsersDetail = UserRepo.GetUserDetailsByIds(assignedToUsers);

            //Get user device details
            var devices = new List<UserDeviceDBO>();
            // Devices are looked up for the merged list, which Union has de-duplicated and which
            // was built before the active-user filter. Push can therefore target users who get no
            // WhatsApp or e-mail.
            devices = GetTargetedUserDevices(eventName, (int)orgId, combinedUsers);

            //Deep Link URL
            var deepLinkurl = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));

            // Composite format with three arguments, filled per message with the past-tense status
            // wording, the changing user's name and the request time.
            var ptwStatusFormat = ConfigurationManager.AppSettings["PTW_STATUS_FORMAT"];

            // Blank or whitespace JSON yields an empty list, so every lookup below returns null
            // and the built-in wording applies.
            var customStatusList = !string.IsNullOrWhiteSpace(customStatusJson) ? JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson) : new List<PtwCustomStatus>();

            // The lambda, and so Enum.Parse, runs only when the list has entries. In that case
            // nextStatus must be a WorkPermitStatus name or number, or an ArgumentException stops
            // the method before any send.
            var nextCustomStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)Enum.Parse(typeof(WorkPermitStatus), nextStatus));
            var validation_requested_customStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ValidationRequested);
            var issued_customStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.Issued);
            var approved_customStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.Approved);

            // Holds ids of users whose e-mail was accepted; WhatsApp sends add nothing here.
            var whatsAppUsersIds = new List<int>();
            // Maps each recorded user id to the template content the e-mail helper returned, for
            // the batch record.
            var templateName = new Dictionary<int, string>();

            // pastTense names the requested state in WhatsApp, e-mail and subjects; presentTense
            // fills the action field, and presentTenseActual goes into the push body.
            var pastTense = validation_requested_customStatus?.PastTenseName ?? "Validation requested";
            var presentTense = nextCustomStatus?.PresentTenseName ?? nextStatus;
            var presentTenseActual = nextCustomStatus?.PresentTenseName ?? nextStatus;

            // For Issued and Approved, the two action words differ only when no custom entry
            // exists. With no Issued entry, presentTense is "Issue validation" and
            // presentTenseActual is "Issued"; with one, both take its PresentTenseName. Any other
            // nextStatus keeps its own custom name or the raw status string for both.
            if (nextStatus == WorkPermitStatus.Issued.ToString())
            {
                presentTense = issued_customStatus?.PresentTenseName ?? "Issue validation";
                presentTenseActual = issued_customStatus?.PresentTenseName ?? "Issued";
            }
            else if (nextStatus == WorkPermitStatus.Approved.ToString())
            {
                presentTense = approved_customStatus?.PresentTenseName ?? "Approve validation";
                presentTenseActual = approved_customStatus?.PresentTenseName ?? "Approved";
            }


            _objLogger.Debug("Executing sending notification to issuers through whatsapp");
            foreach (var userDBO in assignedToUsersDetail)
            {
                // Prefers the WhatsApp number, else the mobile number, with the country code in
                // front and every plus sign removed: "+1" and "5550100" give "15550100". A country
                // code with no number still yields a non-blank value.
                var toNumber = !string.IsNullOrWhiteSpace(userDBO.WhatsAppNumber) ? (userDBO.CountryCode + userDBO.WhatsAppNumber).Replace("+", "") : (userDBO.CountryCode + userDBO.MobileNumber).Replace("+", "");
                // A user with no usable number still gets e-mail when it is enabled, but no WhatsApp.
                if (!string.IsNullOrWhiteSpace(toNumber) || (!(modeOfNotificationList is null) && modeOfNotificationList.Email))
                {
                    //1. referencenumber or permitno 
                    //2. date
                    //3. ptwType
                    // 4:location                    
                    //5. validation Requested/Approved/Started/Completed/Revoked by (1:name) - Template content 1st placeholder
                    //6. Action Validate/Issued/Approve/Started/Completed/Revoked
                    //7. Assigned worker/applicant/issuer - Issuer submit validation ,  Template content 3rd placeholder and 8th placeholder - ws template
                    if (!string.IsNullOrWhiteSpace(assignToUserDisplayName))
                    {
                        // The assignee variant adds assigned_to; the same object fills the
                        // WhatsApp template and the e-mail arguments.
                        var templateObject = new
                        {
                            permit_no = permitToWorkUId,
                            valid_form = forDate,
                            ptw_type = jobType,
                            location_factory = siteName,
                            WorkLocation = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                            validation_Requested = string.Format(ptwStatusFormat, pastTense, statusChangeUserDisplayName, requestedOnTime),
                            action = presentTense,
                            assigned_to = assignToUserDisplayName,
                            linkUrl = deepLinkurl
                        };

                        _objLogger.Debug("Sending notification to issuers of the comapny regarding permit to work " + ptwId);
                        // WhatsApp goes out when preferences are absent or allow it, and only to a
                        // non-blank number.
                        if ((modeOfNotificationList is null || modeOfNotificationList.Whatsapp) && !string.IsNullOrWhiteSpace(toNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_assigned_to_generic_template_v4.ToString(), templateObject, toNumber);
                        }
                        // E-mail needs explicit preferences with Email set, plus a non-blank
                        // address on the user.
                        if (!(modeOfNotificationList is null) && modeOfNotificationList.Email)
                        {
                            if (!string.IsNullOrWhiteSpace(userDBO.Email))
                            {
                                // Subject arguments are the permit id, the lower-cased past-tense
                                // wording and the changing user's name. The sender comes from the
                                // organisation mapping, or the default value when orgId has no
                                // entry.
                                var response = EmailHelper.SendEmail
                                  (
                                    template: ConfigurationManager.AppSettings["PTW_ASSIGNED_TO_GENERIC_TEMPLATE"],
                                    subject: string.Format(ConfigurationManager.AppSettings["PTW_VALIDATION_GENERIC_SUBJECT"], permitToWorkUId, pastTense.ToLower(), statusChangeUserDisplayName),
                                    args: templateObject,
                                    toAddress: userDBO.Email,
                                    organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId)
                                  );
                                // A null response or isSent false leaves the user out of the batch
                                // record.
                                if (response != null && response.isSent)
                                {
                                    // Id must be set here, because .Value on a null Id throws
                                    // InvalidOperationException.
                                    whatsAppUsersIds.Add(userDBO.Id.Value);
                                    if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                                    {
                                        // Keyed by user id, so a second accepted send for the same
                                        // id overwrites the stored content.
                                        templateName[userDBO.Id.Value] = response.TemplateContent;
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        // With no assignee name, the generic status template is used and
                        // assigned_to is left out.
                        var templateObject = new
                        {
                            permit_no = permitToWorkUId,
                            valid_form = forDate,
                            ptw_type = jobType,
                            location_factory = siteName,
                            WorkLocation = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                            validation_Requested = string.Format(ptwStatusFormat, pastTense, statusChangeUserDisplayName, requestedOnTime),
                            action = presentTense,
                            linkUrl = deepLinkurl
                        };

                        _objLogger.Debug("Sending notification to issuers of the comapny regarding permit to work " + ptwId);

                        // Same channel rule as the assignee branch: absent or WhatsApp-enabled
                        // preferences and a non-blank number.
                        if ((modeOfNotificationList is null || modeOfNotificationList.Whatsapp) && !string.IsNullOrWhiteSpace(toNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_generic_status_template_v4.ToString(), templateObject, toNumber);
                        }
                        if (!(modeOfNotificationList is null) && modeOfNotificationList.Email)
                        {
                            if (!string.IsNullOrWhiteSpace(userDBO.Email))
                            {
                                // Same subject format as the assignee branch, except that
                                // pastTense is passed without lower-casing.
                                var response = EmailHelper.SendEmail
                                (
                                  template: ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"],
                                  subject: string.Format(ConfigurationManager.AppSettings["PTW_VALIDATION_GENERIC_SUBJECT"], permitToWorkUId, pastTense, statusChangeUserDisplayName),
                                  args: templateObject,
                                  toAddress: userDBO.Email,
                                  organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId)
                                );
                                // Only accepted e-mails are recorded, as in the assignee branch.
                                if (response != null && response.isSent)
                                {
                                    whatsAppUsersIds.Add(userDBO.Id.Value);
                                    if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                                    {
                                        templateName[userDBO.Id.Value] = response.TemplateContent;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Skipped when no e-mail was accepted, so no empty batch is written.
            if (whatsAppUsersIds.Any())
            {
                // One call records every accepted user and their template content under the
                // Whatsapp notification type; the first recorded id is also passed as a separate
                // argument. Convert.ToInt32 throws OverflowException if orgId or ptwId is outside
                // the int range.
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(ptwId), whatsAppUsersIds, templateName, mimetoModuleId, UserModuleNotificationType.Whatsapp, whatsAppUsersIds.FirstOrDefault(), connectionString, deepLinkurl);
            }
         
            _objLogger.Debug("Executing sending push notification for validation request of PTW");
            // A single NotificationDBO, subject and properties object is shared by every device
            // send below.
            var notificationDBO = new NotificationDBO();
            PelrivoHelper.LogInfo(" # Push Subject for Issuer " + permitToWorkUId);
            var subject = ConfigurationManager.AppSettings["VALIDATION_PERMIT_TO_WORK_REQUEST_SUBJECT"];
            string body = ConfigurationManager.AppSettings["VALIDATION_PERMIT_TO_WORK_REQUEST_TEMPLATE_BODY"];
            PelrivoHelper.LogInfo("# Preparing notification body #");
            subject = string.Format(subject, permitToWorkUId);
            // Body arguments are the changing user's name, the permit id and the lower-cased
            // presentTenseActual. For nextStatus Issued with no custom entry, the third argument
            // is "issued".
            body = string.Format(body, statusChangeUserDisplayName, permitToWorkUId, presentTenseActual.ToLower());
            notificationDBO.Description = body;
            notificationDBO.LinkUrl = deepLinkurl;
            // Ties each push to this permit and organisation under the general PTW notification
            // type.
            var notificationProperties = new PushNotificationProperties()
            {
                PermitToWorkId = ptwId,
                OrganisationId = Convert.ToInt32(orgId),
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
            };
            // An empty device list sends no push at all.
            foreach (var userDevice in devices)
            {
                PelrivoHelper.LogInfo("# Checking for device existence #");
                // Null entries in the device list are logged and skipped rather than sent.
                if (userDevice != null)
                {
                    PelrivoHelper.LogInfo("# User device exists #");
                    _objLogger.Debug("Sending notification for permit to work: " + ptwId);
                    // A failed send is only logged; the loop goes on to the next device and
                    // nothing is retried.
                    if (!AwsHelper.SendAppNotification(userDevice, notificationDBO, subject, connectionString, notificationProperties))
                    {
                        PelrivoHelper.LogInfo("# Push notification did not send #");
                    }
                    else
                    {
                        PelrivoHelper.LogInfo("# Push notification sent #");
                    }
                }
                else
                {
                    PelrivoHelper.LogInfo("# No device exists #");
                }
            }
        }

        // Send a notification to all issuers and previous state users when a new worker approves a validation requested permit to work, So that the approved validation request can be seen in issuer's side. 
        public void SendNotificationForApprovingValidationRequestToAllExceptApproved(string eventName, long ptwId, string permitToWorkUId, string stringUserIds,
                                        string stringPrevStateUserIds,  long orgId, string jobType, string statusChangeUserDisplayName, string statusChangedTime,
                                        string startDate, string workLocation, string siteName, string modeOfNotifications, string customStatusJson)
        {
            //Initialise Repo
            var UserRepo = new UsersRepo(connectionString);
            var UserDeviceRepo = new UserDeviceRepo(connectionString);

            // Same preference rule as the request method: null preferences mean WhatsApp only.
            PreferredCommunication modeOfNotificationList = JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications);
            var assignedToUsers = DeserializeUserIds(stringUserIds);
            // Only two lists here, so no receive-all list is merged for push.
            var prevApprovedUsers = DeserializeUserIds(stringPrevStateUserIds);

            // Combining assigned to users with users who are available in previous user ids.
            List<int?> combinedUsers = assignedToUsers.Union(prevApprovedUsers).ToList();

            //Get Mimeto module Id for permit to work
            var mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Permit to work");

            //Get Active user Ids
            assignedToUsers = GetActiveUserIdsForOrganisation(assignedToUsers, (int)orgId);

            //Get User Details to send Notification
            var assignedToUsersDetail =  UserRepo.GetUserDetailsByIds(assignedToUsers);

            //Get user device details
            var devices = new List<UserDeviceDBO>();
            // Union of the assigned and previous-state users, taken before the active filter, so
            // previous-state users can get push without WhatsApp or e-mail.
            devices = GetTargetedUserDevices(eventName, (int)orgId, combinedUsers);

            var notificationDBO = new NotificationDBO();
            // Subject and body formats are read here and filled only after the messaging loop.
            string subject = ConfigurationManager.AppSettings["VALIDATION_PERMIT_TO_WORK_APPROVED_SUBJECT"];
            string body = ConfigurationManager.AppSettings["VALIDATION_PERMIT_TO_WORK_APPROVED_TEMPLATE_BODY"];

            var ptwStatusFormat = ConfigurationManager.AppSettings["PTW_STATUS_FORMAT"];

            //Single Click enablement
            var deepLinkurl = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));

            // Blank JSON gives an empty list, which leaves the defaults below in force.
            var customStatusList = !string.IsNullOrWhiteSpace(customStatusJson) ? JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson) : new List<PtwCustomStatus>();

            var approved_customStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.Approved);
            var start_work_customStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.StartWork);

            // Wording comes only from the Approved and StartWork entries. With no custom statuses,
            // messages read "Validation approved" with the action "Start work".
            var pastTense = approved_customStatus?.PastTenseName ?? "Validation approved";
            var presentTense = start_work_customStatus?.PresentTenseName ?? "Start work";

            // Filled only from accepted e-mails, as in the request method, together with the
            // template contents keyed by user id.
            var whatsAppUsersIds = new List<int>();
            var templateName = new Dictionary<int, string>();

            PelrivoHelper.LogInfo("Starting Execution for whatsapp notification for all");
            foreach (var userDBO in assignedToUsersDetail)
            {
                // Same number rule as the request method: WhatsApp number first, country code in
                // front, plus signs stripped.
                var toNumber = !string.IsNullOrWhiteSpace(userDBO.WhatsAppNumber) ? (userDBO.CountryCode + userDBO.WhatsAppNumber).Replace("+", "") : (userDBO.CountryCode + userDBO.MobileNumber).Replace("+", "");
                // Users without a usable number get no WhatsApp, only e-mail when it is enabled.
                if (!string.IsNullOrWhiteSpace(toNumber) || (!(modeOfNotificationList is null) && modeOfNotificationList.Email))
                {
                    //1. referencenumber or permitno 
                    //2. date
                    //3. ptwType
                    // 4:location                    
                    //5. validation Approved by (user name)                                               
                    var templateObject = new
                    {
                        permit_no = permitToWorkUId,
                        valid_form = startDate,
                        ptw_type = jobType,
                        location_factory = siteName,
                        WorkLocation = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                        validation_Requested = string.Format(ptwStatusFormat, pastTense, statusChangeUserDisplayName, statusChangedTime),
                        action = presentTense,
                        linkUrl = deepLinkurl
                    };
                    _objLogger.Debug("Sending notification for approving validation request of permit to work " + ptwId);
                    // WhatsApp goes out when preferences are absent or allow it, and the number is
                    // non-blank.
                    if ((modeOfNotificationList is null || modeOfNotificationList.Whatsapp) && !string.IsNullOrWhiteSpace(toNumber))
                    {
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_generic_status_template_v4.ToString(), templateObject, toNumber);
                    }
                    // E-mail requires explicit preferences with Email set and a non-blank address.
                    if (!(modeOfNotificationList is null) && modeOfNotificationList.Email)
                    {
                        if (!string.IsNullOrWhiteSpace(userDBO.Email))
                        {
                            // Always the generic template, since this event has no assignee; the
                            // subject uses the lower-cased past tense.
                            var response = EmailHelper.SendEmail
                              (
                                template: ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"],
                                subject: string.Format(ConfigurationManager.AppSettings["PTW_VALIDATION_GENERIC_SUBJECT"], permitToWorkUId, pastTense.ToLower(), statusChangeUserDisplayName),
                                args: templateObject,
                                toAddress: userDBO.Email,
                                organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId)
                              );

                            // A null response or isSent false keeps the user out of the batch
                            // record; Id must be non-null for .Value below.
                            if (response != null && response.isSent)
                            {
                                whatsAppUsersIds.Add(userDBO.Id.Value);
                                if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                                {
                                    templateName[userDBO.Id.Value] = response.TemplateContent;
                                }
                            }
                        }
                    }
                }
            }
            if (whatsAppUsersIds.Any())
            {
                // Same batch record as the request method; Convert.ToInt32 throws if orgId or
                // ptwId exceeds the int range.
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(ptwId), whatsAppUsersIds, templateName, mimetoModuleId, UserModuleNotificationType.Whatsapp, whatsAppUsersIds.FirstOrDefault(), connectionString, deepLinkurl);
            }
            PelrivoHelper.LogInfo("Starting Execution for push notification for all");
            PelrivoHelper.LogInfo("# Preparing notification body #");
            PelrivoHelper.LogInfo(" # Push Subject for Issuer " + permitToWorkUId);
            // The subject takes only the permit id. The body takes the changing user's name and
            // the permit id, so no custom status wording reaches the push text.
            subject = string.Format(subject, permitToWorkUId);
            PelrivoHelper.LogInfo(" # string body " + statusChangeUserDisplayName + ", " + permitToWorkUId);
            body = string.Format(body, statusChangeUserDisplayName, permitToWorkUId);
            notificationDBO.Description = body;
            notificationDBO.LinkUrl = deepLinkurl;
            // Same properties as the request method: permit, organisation and the general PTW
            // notification type.
            var notificationProperties = new PushNotificationProperties()
            {
                PermitToWorkId = ptwId,
                OrganisationId = Convert.ToInt32(orgId),
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
            };
            foreach (var userDevice in devices)
            {
                PelrivoHelper.LogInfo("# Checking for device existence #");
                // Null device entries are logged and skipped.
                if (userDevice != null)
                {
                    PelrivoHelper.LogInfo("# User device exists #");
                    _objLogger.Debug("Sending notification for permit to work: " + ptwId);
                    // Failures are only logged, and every remaining device is still attempted.
                    if (!AwsHelper.SendAppNotification(userDevice, notificationDBO, subject, connectionString, notificationProperties))
                    {
                        PelrivoHelper.LogInfo("# Push notification did not send #");
                    }
                    else
                    {
                        PelrivoHelper.LogInfo("# Push notification sent #");
                    }
                }
                else
                {
                    PelrivoHelper.LogInfo("# No device exists #");
                }
            }
        }

    }
}

/*
 * Sends event notifications over WhatsApp, email and app push for four kinds of event: a new batch
 * for its faculty, a permit-to-work awaiting signatures, tasks assigned to users, and a permit
 * pending closure. Each public method takes event details, often as JSON strings, and resolves its
 * recipients. It builds a portal link and per-channel payloads from app-settings templates, then
 * sends channel by channel. Push targets come from GetTargetedUserDevices, keyed by the event
 * name. Emails reported as sent are then recorded in one AddUserModuleNotificationHelper call,
 * together with each user's rendered template content.
 */
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using IncidentReporter.DAL.Models;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;
using MySql.Data.MySqlClient;
using NLog;
using IncidentReporter.NotificationSender.Models;
using System.Net.Http;
using System.Threading.Tasks;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Deserializes a JSON array of per-faculty batch records and handles each record on its
        /// own. It builds that record's view link, sends WhatsApp when a number is present, then
        /// pushes to every targeted device of that faculty user. WhatsApp and push are independent,
        /// so a faculty member without a number still gets push.
        /// </summary>
        public void SendNotificationToFacultyForBatchCreation(string eventName, string batchFacultyNotifications)
        {
            UserDeviceRepo udr = new UserDeviceRepo(connectionString);

            List<BatchFacultyNotificationDBO> batchFacultyNotificationsDetails = JsonConvert.DeserializeObject<List<BatchFacultyNotificationDBO>>(batchFacultyNotifications);

            foreach (BatchFacultyNotificationDBO batchFacultyNotification in batchFacultyNotificationsDetails)
            {
                // The link is the base returned by PortalLink for BATCH_VIEW_LINK, followed by
                // organisation, course and batch ids. For example, org 5, course 12 and batch 40
                // append "5/12/40?dlType=viewBatch".
                string link = $"{PortalLink("BATCH_VIEW_LINK", batchFacultyNotification.OrganisationId)}{batchFacultyNotification.OrganisationId}/{batchFacultyNotification.CourseId}/{batchFacultyNotification.BatchId}?dlType=viewBatch";

                if (!string.IsNullOrWhiteSpace(batchFacultyNotification.WhatsappNumber))
                {
                    var newBatchPayload = new
                    {
                        facultyName = batchFacultyNotification.FacultyUserName,
                        courseName = batchFacultyNotification.CourseName,
                        batchName = batchFacultyNotification.BatchName,
                        batchStartDate = batchFacultyNotification.StartDate,
                        siteName = batchFacultyNotification.SiteName,
                        viewBatchLink = link,
                        organisationName = batchFacultyNotification.OrganisationName,
                    };

                    // An anonymous object's ToString lists every property name and value, so this
                    // logs the whole payload.
                    _objLogger.Info($"Message payload: {newBatchPayload}");
                    _objLogger.Info("## Sending whatsapp notification to:" + batchFacultyNotification.CountryCode + batchFacultyNotification.WhatsappNumber + " ##");
                    // The recipient is the country code joined to the number, with every '+'
                    // removed. For example, "+91" and "9876543210" become "919876543210".
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_new_batch_created_v1.ToString(), newBatchPayload, (batchFacultyNotification.CountryCode + batchFacultyNotification.WhatsappNumber).Replace("+", ""));
                }
                // The notification is rebuilt for each record because its description depends on
                // that record's batch name.
                NotificationDBO notification = new NotificationDBO();

                // The subject is not formatted; it travels as TitleOverride in the push
                // properties. The body takes the batch name as placeholder {0}.
                string title = ConfigurationManager.AppSettings["NEW_BATCH_CREATE_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                string body = ConfigurationManager.AppSettings["NEW_BATCH_CREATE_PUSH_NOTIFICATION_TEMPLATE_BODY"];

                LogInfo("# Preparing notification body #", null, nameof(SendNotificationToFacultyForBatchCreation));
                // string.Format throws if the configured body is missing or uses placeholders
                // beyond {0}.
                body = string.Format(
                    body,
                    batchFacultyNotification.BatchName
                );

                notification.Description = body;
                notification.LinkUrl = link;

                PushNotificationProperties pushProperties = new PushNotificationProperties
                {
                    NotificationType = NotificationType.BATCH_NOTIFICATION,
                    OrganisationId = Convert.ToInt32(batchFacultyNotification.OrganisationId),
                    CourseId = batchFacultyNotification.CourseId,
                    BatchId = batchFacultyNotification.BatchId,
                    TitleOverride = title
                };

                // Reading .Value throws InvalidOperationException when OrganisationId or
                // FacultyUserId is null, which ends the loop for the remaining records.
                List<UserDeviceDBO> userDeviceDetails = GetTargetedUserDevices(eventName, batchFacultyNotification.OrganisationId.Value, batchFacultyNotification.FacultyUserId.Value);

                foreach (UserDeviceDBO userDeviceDetail in userDeviceDetails)
                {
                    LogInfo("# Checking for device existence #", null, nameof(SendNotificationToFacultyForBatchCreation));

                    // Null entries in the device list are logged and skipped rather than sent.
                    if (userDeviceDetail != null)
                    {
                        LogInfo("# User device exists #", null, nameof(SendNotificationToFacultyForBatchCreation));
                        _objLogger.Debug("Sending Creation Notification for Batch Id:" + batchFacultyNotification.BatchId);

                        // The organisation name goes in the third argument, and the configured
                        // title is carried by pushProperties.TitleOverride.
                        var pushStatus = AwsHelper.SendAppNotification(userDeviceDetail, notification, batchFacultyNotification.OrganisationName, connectionString, pushProperties);

                        // A failed push is only logged; there is no retry, and the loop moves on
                        // to the next device.
                        if (!pushStatus)
                        {
                            LogInfo("# Push notification did not send #", null, nameof(SendNotificationToFacultyForBatchCreation));
                        }
                        else
                        {
                            LogInfo("# Push notification sent #", null, nameof(SendNotificationToFacultyForBatchCreation));
                        }
                    }
                    else
                    {
                        LogInfo("# No device exists #", null, nameof(SendNotificationToFacultyForBatchCreation));
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the signature users from a JSON id list and keeps only those active in the
        /// organisation. It loads their details and targeted devices, works out the wording of the
        /// next action, then sends WhatsApp/email and push through the two helpers below.
        /// modeOfNotifications carries the organisation's channel choices, and customStatusJson
        /// carries optional per-organisation status names.
        /// </summary>
        public void SendNotificationToSignatureUsersForPermitToWork(string eventName, long ptwId, string stringUserIds, long orgId, string siteName, string jobType, string statusChangeUserDisplayName, string requestedOnTime, string permitToWorkUId, string forDate, string workLocation, string assignedToUserDisplayName, string nextStatus, string modeOfNotifications, string customStatusJson)
        {
            PtwRepo ptwRepo = new PtwRepo(connectionString);
            UsersRepo usersRepo = new UsersRepo(connectionString);
            UserDeviceRepo udr = new UserDeviceRepo(connectionString);

            // A JSON "null" yields a null preference object. Downstream this means WhatsApp is
            // still sent, email is not sent, and push is skipped.
            PreferredCommunication ptwNotification = JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications);

            var issuerUserIds = JsonConvert.DeserializeObject<List<int?>>(stringUserIds);
            // Filtering before both lookups means inactive users receive neither messages nor
            // push.
            issuerUserIds = GetActiveUserIdsForOrganisation(issuerUserIds, (int)orgId);

            List<UserDBO> users = usersRepo.GetUserDetailsByIds(issuerUserIds);
            List<UserDeviceDBO> userDeviceDetails = new List<UserDeviceDBO>();

            userDeviceDetails = GetTargetedUserDevices(eventName, (int)orgId, issuerUserIds);

            var link = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));
            // PTW_STATUS_FORMAT is filled with three values: a status name, the user who changed
            // the status, and the request time.
            string statusTemplate = ConfigurationManager.AppSettings["PTW_STATUS_FORMAT"];
            // A blank customStatusJson gives an empty list, so matchedStatus ends up null and the
            // defaults below apply.
            var customStatusNames = !string.IsNullOrWhiteSpace(customStatusJson) ? JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson) : new List<PtwCustomStatus>();
            // Enum.Parse maps the status name to its WorkPermitStatus value and compares it with
            // StatusId. The match is case-sensitive, and a name that is not a member throws
            // ArgumentException.
            var matchedStatus = customStatusNames.FirstOrDefault(s => s.StatusId == (int)Enum.Parse(typeof(WorkPermitStatus), nextStatus));
            // An organisation's custom present-tense name always wins. Otherwise the raw status
            // name is used, except for the three statuses below, which get verb defaults. For
            // example, "Approved" with no custom entry becomes "Approve"; with PresentTenseName
            // "Sign off" it becomes "Sign off".
            var nextAction = matchedStatus?.PresentTenseName ?? nextStatus;

            if (nextStatus == WorkPermitStatus.Issued.ToString())
            {
                nextAction = matchedStatus?.PresentTenseName ?? "Issue";
            }
            else if (nextStatus == WorkPermitStatus.Approved.ToString())
            {
                nextAction = matchedStatus?.PresentTenseName ?? "Approve";
            }
            else if (nextStatus == WorkPermitStatus.Reviewed.ToString())
            {
                nextAction = matchedStatus?.PresentTenseName ?? "Review";
            }

            // A null or empty user list skips WhatsApp and email entirely, but push can still run.
            if (users != null && users.Any())
            {
                _objLogger.Info("## Sending notification through email and whatsapp function ##");
                SendNotificationThroughWhatsappAndEmail(users, permitToWorkUId, forDate, jobType, siteName, workLocation, statusTemplate, statusChangeUserDisplayName, requestedOnTime, nextAction, assignedToUserDisplayName, link, ptwId, ptwNotification, customStatusNames, orgId);
            }

            // Push requires a non-null preference object, which lets the push helper read
            // PushNotifications without a null check.
            if (ptwNotification != null && userDeviceDetails != null && userDeviceDetails.Any())
            {
                _objLogger.Info("## Sending Push notification through push notification ##");
                SendNotificationThroughPushNotification(userDeviceDetails, ptwId, permitToWorkUId, forDate, orgId, ptwNotification);
            }
        }

        /// <summary>
        /// Looks up the module id once, then builds one payload per user and sends it by WhatsApp
        /// and/or email according to the preferences. It collects the ids of users whose email was
        /// confirmed sent and records them all in a single call at the end.
        /// </summary>
        private void SendNotificationThroughWhatsappAndEmail(List<UserDBO> users, string permitToWorkUId, string forDate, string jobType, string siteName, string workLocation, string statusTemplate, string statusChangeUserDisplayName, string requestedOnTime, string nextAction, string assignedToUserDisplayName, string link, long ptwId, PreferredCommunication ptwNotification, List<PtwCustomStatus> customStatusNames, long orgId)
        {
            var osmRepo = new TaltetorRepo(connectionString);
            var ptwModuleId = osmRepo.GetMimetoModuleIdByModuleName("Permit to work");
            List<int> ptwNotificationUserIds = new List<int>();

            Dictionary<int, string> templateContent = new Dictionary<int, string>();

            _objLogger.Debug($"Executing sending notification to issuers through whatsapp");

            foreach (var user in users)
            {
                // Prefers the WhatsApp number and falls back to the mobile number, prefixed with
                // the country code and with '+' removed.
                var whatsappNumbers = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                                        : (user.CountryCode + user.MobileNumber).Replace("+", "");
                // A user is handled only if they have a number or email is enabled, and only when
                // assignedToUserDisplayName is non-blank. A blank assignee therefore skips every
                // user.
                if ((!string.IsNullOrWhiteSpace(whatsappNumbers) || (ptwNotification != null && ptwNotification.Email)) && !string.IsNullOrWhiteSpace(assignedToUserDisplayName))
                {
                    // The status line always describes the Requested status, using the
                    // organisation's custom past-tense name when one exists and "Requested"
                    // otherwise. The status in nextStatus is not used here.
                    var genericPropertiesStatus = customStatusNames?.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.Requested)?.PastTenseName ?? "Requested";

                    // The same payload feeds both the WhatsApp template and the email template.
                    var newSignaturePayload = new
                    {
                        ptwId = permitToWorkUId,
                        forDate = forDate,
                        jobType = jobType,
                        siteName = siteName,
                        location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                        status = string.Format(statusTemplate, genericPropertiesStatus, statusChangeUserDisplayName, requestedOnTime),
                        nextAction = nextAction,
                        assignedUser = !string.IsNullOrWhiteSpace(assignedToUserDisplayName) ? assignedToUserDisplayName : " ",
                        viewForSignatureLink = link,
                    };

                    _objLogger.Debug("Sending notification to issuers of the comapny regarding permit to work " + ptwId);

                    // WhatsApp goes out when preferences are absent or allow it. Email at 189
                    // needs preferences present with Email set, so null preferences mean WhatsApp
                    // only.
                    if ((ptwNotification == null || ptwNotification.Whatsapp) && !string.IsNullOrWhiteSpace(whatsappNumbers))
                    {
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_signature_template.ToString(), newSignaturePayload, whatsappNumbers);
                    }

                    if (ptwNotification != null && ptwNotification.Email && !string.IsNullOrWhiteSpace(user.Email))
                    {
                        // The subject takes three values: the permit uid, the lower-cased status
                        // name and the name of the user who changed it. The sender comes from
                        // organisationEmailFromMappings, and GetValueOrDefault yields null when
                        // the organisation has no mapping.
                        var emailResponse = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_SIGNATURE_EMAIL_TEMPLATE"],
                                String.Format(ConfigurationManager.AppSettings["PTW_GENERIC_SUBJECT"], permitToWorkUId, genericPropertiesStatus.ToLower(), statusChangeUserDisplayName),
                                newSignaturePayload,
                                user.Email,
                                string.Empty,
                                null,
                                null,
                                null,
                                organisationEmailFromMappings.GetValueOrDefault((int)orgId)
                            );

                        // Only confirmed sends are recorded. Template content is stored only when
                        // non-blank, keyed by user id.
                        if (emailResponse != null && emailResponse.isSent)
                        {
                            // user.Id.Value throws if the loaded user has no id.
                            ptwNotificationUserIds.Add(user.Id.Value);

                            if (!string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
                            {
                                templateContent[user.Id.Value] = emailResponse.TemplateContent;
                            }
                        }
                    }
                }
            }

            // A single record call covers all emailed users, and the first emailed user's id is
            // passed as a separate argument. Convert.ToInt32 throws OverflowException if orgId or
            // ptwId exceeds the int range.
            if (ptwNotificationUserIds.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(ptwId), ptwNotificationUserIds, templateContent, ptwModuleId, UserModuleNotificationType.Email, ptwNotificationUserIds.FirstOrDefault(), connectionString, link);
            }
        }

        /// <summary>
        /// Sends one shared push notification to every targeted device, but only when the
        /// preferences enable push. The caller guarantees ptwNotification is non-null. The title is
        /// filled with the permit uid, and the body with the uid and the date.
        /// </summary>
        private void SendNotificationThroughPushNotification(List<UserDeviceDBO> userDeviceDetails, long ptwId, string permitToWorkUId, string forDate, long orgId, PreferredCommunication ptwNotification)
        {
            if (ptwNotification.PushNotifications)
            {
                _objLogger.Debug($"Executing sending push notification to the issuers");

                NotificationDBO notificationDBO = new NotificationDBO();

                LogInfo(" # Push Subject for Issuer " + permitToWorkUId, null, nameof(SendNotificationThroughPushNotification));

                string title = ConfigurationManager.AppSettings["PTW_SIGNATURE_NOTIFICATION_SUBJECT"];
                string body = ConfigurationManager.AppSettings["PTW_SIGNATURE_NOTIFICATION_TEMPLATE"];

                LogInfo("# Preparing notification body #", null, nameof(SendNotificationThroughPushNotification));
                // Title placeholder {0} is the permit uid; body placeholders are {0} for the uid
                // and {1} for forDate.
                title = string.Format(
                    title,
                    permitToWorkUId
                );

                body = string.Format(
                    body,
                    permitToWorkUId,
                    forDate
                );

                notificationDBO.Description = body;
                // Rebuilt with the same arguments the caller used at 119, so the push and message
                // links match.
                notificationDBO.LinkUrl = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));

                // No TitleOverride is set here; the formatted title is passed directly as the
                // third argument at 266.
                var pushProperties = new PushNotificationProperties
                {
                    PermitToWorkId = ptwId,
                    OrganisationId = (int)orgId,
                    NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
                };

                foreach (UserDeviceDBO userDeviceDetail in userDeviceDetails)
                {
                    LogInfo("# Checking for device existence #", null, nameof(SendNotificationThroughPushNotification));

                    if (userDeviceDetail != null)
                    {
                        LogInfo("# User device exists #", null, nameof(SendNotificationThroughPushNotification));

                        _objLogger.Debug("Sending notification for permit to work: " + ptwId);

                        var pushStatus = AwsHelper.SendAppNotification(userDeviceDetail, notificationDBO, title, connectionString, pushProperties);

                        // A failure is logged and the loop continues with the remaining devices.
                        if (!pushStatus)
                        {
                            LogInfo("# Push notification did not send #", null, nameof(SendNotificationThroughPushNotification));
                        }
                        else
                        {
                            LogInfo("# Push notification sent #", null, nameof(SendNotificationThroughPushNotification));
                        }
                    }
                    else
                    {
                        LogInfo("# No device exists #", null, nameof(SendNotificationThroughPushNotification));
                    }
                }
            }
        }

        /// <summary>
        /// Assignees arrive as full user objects in JSON, not as ids. The method fetches the module
        /// id, the custom module name and the organisation's email footer once, and builds one push
        /// notification shared by all assignees. Then for each assignee it sends WhatsApp if a
        /// number exists, email if an address exists, and push to their targeted devices. Emails
        /// confirmed sent are recorded at the end.
        /// </summary>
        public void SendNotificationToTaskAssignees(string eventName, long taskId, long orgId, string taskUid, string taskPriority, string taskDescription, string dueDate, string assigneeUserDetails, string categoryName)
        {
            UsersRepo usersRepo = new UsersRepo(connectionString);
            UserDeviceRepo udr = new UserDeviceRepo(connectionString);
            List<UserDBO> users = JsonConvert.DeserializeObject<List<UserDBO>>(assigneeUserDetails);

            string orgQueryString = $"&orgID={orgId}";
            // TASK_VIEW_LINK is formatted with taskId as {0} and the org query string as {1}. For
            // example, org 7 and task 310 fill {0} with "310" and {1} with "&orgID=7".
            string link = string.Format(PortalLink("TASK_VIEW_LINK", orgId), taskId, orgQueryString);
            var osmRepo = new TaltetorRepo(connectionString);

            var taskModuleId = osmRepo.GetMimetoModuleIdByModuleName("Tasks");
            Dictionary<int, string> templateContent = new Dictionary<int, string>();
            List<int> taskUserIds = new List<int>();
            // Uses the organisation's custom name for the Tasks module, or "Task" when none is
            // set. It feeds the push body, both payloads and the email subject.
            var tasksModuleName = osmRepo.GetCustomNameForModuleByModuleName((int)orgId, "Tasks") ?? "Task";

            OrganisationRepo orgRepo = new OrganisationRepo(_conn);
            // This blocks synchronously on the async lookup. A missing organisation gives a null
            // footer and a null organisation name in the push below.
            OrganisationDBO org = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();

            // With no organisation found, null settings are passed, giving whatever footer value
            // the lookup returns for them.
            var emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");

            NotificationDBO notificationDBO = new NotificationDBO();

            string title = ConfigurationManager.AppSettings["TASK_ASSIGNEE_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string body = ConfigurationManager.AppSettings["TASK_ASSIGNEE_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            // Body placeholders are {0} for the module name and {1} for the task uid. The subject
            // stays unformatted and is sent as TitleOverride.
            body = string.Format(
                body,
                tasksModuleName,
                taskUid
            );

            notificationDBO.Description = body;
            notificationDBO.LinkUrl = link;

            PushNotificationProperties pushProperties = new PushNotificationProperties
            {
                NotificationType = NotificationType.TASK_STATUS_UPDATE,
                OrganisationId = Convert.ToInt32(orgId),
                TaskId = taskId,
                TitleOverride = title
            };

            foreach (UserDBO user in users)
            {
                // Uses the same number rule as the permit path: the WhatsApp number if set, else
                // the mobile number, with the country code prefixed and '+' removed.
                var whatsappNumbers = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                    : (user.CountryCode + user.MobileNumber).Replace("+", "");
                if (!string.IsNullOrWhiteSpace(whatsappNumbers))
                {
                    // The WhatsApp payload carries the category but not the priority or due date;
                    // the email payload at 352 is the reverse. Blank optional fields become "N/A".
                    var taskPayload = new
                    {
                        userName = user.DisplayName,
                        moduleName = tasksModuleName,
                        taskId = taskUid,
                        taskDescription = string.IsNullOrWhiteSpace(taskDescription) ? "N/A" : taskDescription,
                        taskCategoryName = !string.IsNullOrWhiteSpace(categoryName) ? categoryName : "N/A",
                        viewTaskLink = link,
                        emailFooter = emailFooter,
                    };
                    _objLogger?.Debug("Sending WhatsApp notification for task assignment to user ID: " + user.Id);

                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_task_assigned_to_notification_v4.ToString(), taskPayload, whatsappNumbers);
                }

                if (!string.IsNullOrWhiteSpace(user.Email))
                {
                    var emailPayload = new
                    {
                        userName = user.DisplayName,
                        taskId = taskUid,
                        taskDescription = string.IsNullOrWhiteSpace(taskDescription) ? "N/A" : taskDescription,
                        taskPriority = string.IsNullOrWhiteSpace(taskPriority) ? "N/A" : taskPriority,
                        taskDueDate = string.IsNullOrWhiteSpace(dueDate) ? "N/A" : dueDate,
                        viewTaskLink = link,
                        moduleName = tasksModuleName,
                        emailFooter = emailFooter,
                    };
                    string emailTemplate = ConfigurationManager.AppSettings["TASK_ASSIGNEE_EMAIL_TEMPLATE"];
                    // Subject placeholders are {0} for the module name and {1} for the task uid.
                    var emailSubject = string.Format(ConfigurationManager.AppSettings["TASK_ASSIGNEE_EMAIL_SUBJECT"], tasksModuleName, taskUid);
                    _objLogger?.Debug("Sending Task Assignment Email for TaskId: " + taskId + ", UserId: " + user.Id);

                    var emailResponse = EmailHelper.SendEmail(emailTemplate, emailSubject, emailPayload, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));

                    // Only confirmed sends are recorded, and template content only when non-blank,
                    // keyed by user id.
                    if (emailResponse != null && emailResponse.isSent)
                    {
                        taskUserIds.Add(user.Id.Value);

                        if (!string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
                        {
                            templateContent[user.Id.Value] = emailResponse.TemplateContent;
                        }
                    }
                }
                LogInfo("# Preparing notification body #", null, nameof(SendNotificationToTaskAssignees));

                // Devices are looked up per assignee inside the loop. Push goes out whatever
                // happened with WhatsApp or email, and no preference flag is checked on this path.
                List<UserDeviceDBO> userDeviceDetails = GetTargetedUserDevices(eventName, (int)orgId, user.Id.Value);

                foreach (UserDeviceDBO userDeviceDetail in userDeviceDetails)
                {
                    LogInfo("# Checking for device existence #", null, nameof(SendNotificationToTaskAssignees));

                    if (userDeviceDetail != null)
                    {
                        LogInfo("# User device exists #", null, nameof(SendNotificationToTaskAssignees));
                        _objLogger.Debug("Sending Task Assignment Notification for Task Id:" + taskId);

                        // org?.OrganisationName passes null when the organisation lookup found
                        // nothing.
                        var pushStatus = AwsHelper.SendAppNotification(userDeviceDetail, notificationDBO, org?.OrganisationName, connectionString, pushProperties);

                        if (!pushStatus)
                        {
                            LogInfo("# Push notification did not send #", null, nameof(SendNotificationToTaskAssignees));
                        }
                        else
                        {
                            LogInfo("# Push notification sent #", null, nameof(SendNotificationToTaskAssignees));
                        }
                    }
                    else
                    {
                        LogInfo("# No device exists #", null, nameof(SendNotificationToTaskAssignees));
                    }
                }
            }

            // One record call covers all emailed assignees. Convert.ToInt32 throws on orgId or
            // taskId values beyond the int range.
            if (taskUserIds.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(taskId), taskUserIds, templateContent, taskModuleId, UserModuleNotificationType.Email, taskUserIds.FirstOrDefault(), connectionString, link);
            }
        }

        /// <summary>
        /// Deserializes the permit and the organisation's permit preferences, then finds users
        /// holding any role configured for closure signatures. The search is scoped by the permit,
        /// its job types and the parent company. The user list is deduplicated and limited to
        /// active users, and their details and devices are loaded. WhatsApp/email is handed to
        /// SendClosureNotificationThroughWhatsappAndEmail; push goes to
        /// SendClosureNotificationThroughPushNotification only when preferences enable it.
        /// </summary>
        public void SendNotificationForPendingClosure(string eventName, string stringPermitToWork, string orgPreference)
        {
            PtwRepo ptwRepo = new PtwRepo(connectionString);
            UsersRepo usersRepo = new UsersRepo(connectionString);
            UserDeviceRepo udr = new UserDeviceRepo(connectionString);

            LogInfo($"## Deserializing the parameters ##", null, nameof(SendNotificationForPendingClosure));

            PermitToWorkDBO permitToWork = JsonConvert.DeserializeObject<PermitToWorkDBO>(stringPermitToWork);
            PtwPreferences orgPtwPreference = JsonConvert.DeserializeObject<PtwPreferences>(orgPreference);

            LogInfo($"## Fetching all the related tempalte structure ##", null, nameof(SendNotificationForPendingClosure));
            string templatePath = ConfigurationManager.AppSettings["PTW_SIGNATURE_EMAIL_TEMPLATE"];
            string subject = ConfigurationManager.AppSettings["PTW_CLOSURE_SUBJECT"];
            string title = ConfigurationManager.AppSettings["PTW_SIGNATURE_NOTIFICATION_SUBJECT"];
            string bodyTemplate = ConfigurationManager.AppSettings["PTW_CLOSURE_SIGNATURE_NOTIFICATION_TEMPLATE"];

            LogInfo($"## Looping over permit to work list ##", null, nameof(SendNotificationForPendingClosure));
            PtwRepo ptwRepoData = new PtwRepo(_conn);
            // .Value throws InvalidOperationException when no default company is returned for the
            // organisation.
            var parentCompanyId = ptwRepoData.GetDefaultCompanyId((int)permitToWork.OrganisationId).Value;

            // Flattens the roles of all closure signature configurations and removes repeats. For
            // example, [3,5] and [5,8] give [3,5,8].
            var permitToWorkSignatureRoles = orgPtwPreference.ClosureSignatureConfiguration.SelectMany(pref => pref.MimetoRoles).Distinct().ToList();
            // StringJobTypeIds is comma-separated, so "4,9" becomes [4,9]. An empty entry, as in
            // "4,,9", makes int.Parse throw FormatException.
            var closureUserIds = usersRepo.GetUsersBySignaturesMimetoRoleIds(permitToWorkSignatureRoles, permitToWork, permitToWork.StringJobTypeIds.Split(',').Select(int.Parse).ToList(), parentCompanyId);
            // The HashSet drops duplicate user ids, since a user holding several matching roles
            // may be returned more than once.
            closureUserIds = new HashSet<int>(closureUserIds).ToList();

            var issuers = closureUserIds;
            closureUserIds = GetActiveUserIdsForOrganisation(issuers, (int)permitToWork.OrganisationId);
            // The ids are converted to int? to match the nullable id list that GetUserDetailsByIds
            // takes.
            var userDetails = usersRepo.GetUserDetailsByIds(closureUserIds.Select(id => (int?)id).ToList());


            List<UserDeviceDBO> userDeviceDetails = new List<UserDeviceDBO>();

            // Devices are targeted for the same filtered ids, so inactive users get no push
            // either.
            userDeviceDetails = GetTargetedUserDevices(eventName, (int)permitToWork.OrganisationId, closureUserIds.Select(id => (int?)id).ToList());

            var link = BuildPtwLink(Convert.ToInt64(permitToWork.OrganisationId), Convert.ToInt64(permitToWork.Id));


            _objLogger.Debug($"Sending notification for closure signature regarding permit to work {permitToWork.PermitToWorkUId}");
            // Called regardless of preferences; the full preference object is passed so the helper
            // can apply its own channel choices.
            SendClosureNotificationThroughWhatsappAndEmail(userDetails, permitToWork, orgPtwPreference, link, templatePath, subject);

            // Push needs a non-null PreferredCommunication with PushNotifications set; otherwise
            // the devices loaded above go unused.
            if (orgPtwPreference.PreferredCommunication != null && orgPtwPreference.PreferredCommunication.PushNotifications)
            {
                SendClosureNotificationThroughPushNotification(userDeviceDetails, permitToWork, title, bodyTemplate, link);
            }
        }
    }
}

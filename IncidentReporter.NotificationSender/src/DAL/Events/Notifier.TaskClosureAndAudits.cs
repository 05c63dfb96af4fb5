/*
 * Sends task and audit notifications to users by WhatsApp, email and app push, using repositories
 * over the shared `_conn` and `connectionString` and the org-to-sender map
 * `organisationEmailFromMappings`. The two task methods follow the same path. Each loads the task
 * and organisation, builds one portal link, footer, priority label and module name, and sends
 * WhatsApp and email to each recipient in turn. It then pushes one prepared notification to each
 * recipient's devices and stores the email bodies for users whose email was reported sent. Closure
 * picks recipients from validation preferences by level, and rejection sends to the task's
 * assignees. The two audit methods only choose an org-specific template and configuration keys,
 * then hand off to `SendAuditNotificationInternalAsync`.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Blocks on the organisation lookup, so it runs synchronously to the end. `taskId` and
        /// `orgId` must fit in an int, because `Convert.ToInt32` throws `OverflowException` on a
        /// larger long. A `validationLevel` that matches neither `SiteEHSOfficer` nor `EHSHead`
        /// sends nothing and records nothing. Only emails reported as sent add a user to
        /// `notifiedUsers`; WhatsApp and push results never do.
        /// </summary>
        public void SendTaskClosureNotification(string eventName, long taskId, long orgId, int validationLevel)
        {

            var orgRepo = new OrganisationRepo(_conn);
            UserDeviceRepo userDevice = new UserDeviceRepo(_conn);
            Dictionary<int, string> emailBodyByUserId = new Dictionary<int, string>();

            List<int> notifiedUsers = new List<int>();

            TasksDBO taskDetails = null;
            DivisionDBO divisionDetails = new DivisionDBO();
            TaskRepo taskRepo = new TaskRepo(_conn);

            // The task is loaded once and supplies every template value below, including the UID,
            // description, category, priority, due date, organisation and site used to pick
            // recipients.
            taskDetails = taskRepo.GetTaskById(Convert.ToInt32(taskId), Convert.ToInt32(orgId));

            // The org id is pre-built as a query fragment that fills the second placeholder of the
            // portal format. For task 42 in org 7, `{0}` becomes 42 and `{1}` becomes "&orgID=7".
            string orgIdParameter = $"&orgID={orgId}";
            string taskViewLinkFormat = PortalLink("TASK_VIEW_LINK", orgId);
            // This single link is reused in the WhatsApp values, the email values, the push
            // notification and the stored record, so all channels point to the same page.
            string linkUrl = string.Format(taskViewLinkFormat, taskId, orgIdParameter);

            // Blocks on the async lookup, since this method is synchronous. The footer lookup
            // and the push step below tolerate a null org.
            var org = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            // Reads the "emailFooter" entry from the organisation's additional settings; a null
            // org passes null settings into the lookup. The same footer goes into both WhatsApp
            // and email values.
            string EmailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
            string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(Convert.ToInt32(orgId));
            string formattedDueDate = String.Empty;
            // Casts the stored priority to the `Priority` enum and takes its member name for the
            // email. `Priority.Value` throws `InvalidOperationException` when the task has no
            // priority, and a number with no matching member prints as digits.
            string priorityStr = ((IncidentReporter.DAL.Models.Priority)taskDetails.Priority.Value).ToString();

            if (taskDetails.DueDate.HasValue && DateTime.TryParse(IncidentReporter.API.Helpers.DateConversionHelper.ConvertDateTimeToLocalString(taskDetails.DueDate.Value, timeZone), out DateTime dueDate))
            {
                formattedDueDate = dueDate.ToString("dd-MMM-yyyy");
            }

            // Uses the org's custom display name for the Tasks module, falling back to "Task" when
            // the lookup returns null. The name appears in both WhatsApp and email text.
            string customModuleName = new TaltetorRepo(connectionString).GetCustomNameForModuleByModuleName((int)orgId, "Tasks") ?? "Task";
            // This module id serves two purposes: it keys the preference lookup for validation
            // users and it tags the stored notification record at the end.
            int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Tasks");
            // Each level reads a different preference set. Level 1 asks for users configured for
            // the Closed status, level 2 for the Verified status, both scoped to the task's
            // organisation, module and site.
            if (validationLevel == (int)ValidationLevel.SiteEHSOfficer)
            {
                PelrivoHelper.LogInfo("## Sending notification to Site EHS user ##", null, "SendTaskClosureNotification");
                // Returns the user ids to notify at level 1. The list is logged as JSON so the
                // chosen recipients can be traced.
                var superAdmins = taskRepo.GetValidationUsersFromPreferences(taskDetails.OrganisationId, moduleId, IncidentStatus.Closed.ToString(), taskDetails.SiteId);
                PelrivoHelper.LogInfo($"## Notification to be send for these users: {JsonConvert.SerializeObject(superAdmins)}", null, "SendTaskClosureNotification");
                // A null or empty list skips WhatsApp, email and push alike, so nothing is
                // recorded for this level.
                if (superAdmins != null && superAdmins.Count > 0)
                {
                    // Each user is handled on its own. A user with no usable phone still gets
                    // email, and a user with no email still gets WhatsApp.
                    foreach (int id in superAdmins)
                    {
                        // Fetch user once
                        var user = new UsersRepo(_conn).GetUserById(id);

                        // Determine WhatsApp number
                        string primaryWhatsAppNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                            ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                            : (user.CountryCode + user.MobileNumber).Replace("+", "");

                        // Send WhatsApp notification
                        if (!string.IsNullOrWhiteSpace(primaryWhatsAppNumber))
                        {
                            // The phone number above is the country code joined to the WhatsApp
                            // number, or to the mobile number when that is blank, with every '+'
                            // removed. For example, "+1" and "5550100" become "15550100". The
                            // WhatsApp values put "N/A" in place of a blank description or
                            // category; the email values do not.
                            var values = new
                            {
                                user.DisplayName,
                                customModuleName,
                                taskDetails.TaskUid,
                                TaskDescription = string.IsNullOrWhiteSpace(taskDetails.TaskDescription) ? "N/A" : taskDetails.TaskDescription,
                                CategoryName = !string.IsNullOrWhiteSpace(taskDetails.CategoryName) ? taskDetails.CategoryName : "N/A",
                                linkUrl,
                                EmailFooter
                            };

                            _objLogger?.Debug($"Sending WhatsApp notification for task closure validation to user ID: {user.Id}");
                            // The return value is not inspected, so a WhatsApp failure neither
                            // stops the email step nor affects `notifiedUsers`.
                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_task_closure_validation_v5.ToString(), values, primaryWhatsAppNumber);
                        }

                        // Send email notification
                        if (!string.IsNullOrWhiteSpace(user.Email))
                        {
                            PelrivoHelper.LogInfo($"## Sending email to {user.DisplayName}, UserId : {id} for Task Closure Validation notification ##", null, "SendTaskClosureNotification");
                            // `DueDate` is formatted directly from the stored value as a two-digit
                            // day, an abbreviated month and a four-digit year, or left empty when
                            // the task has none.
                            var inputParams = new
                            {
                                user.DisplayName,
                                taskDetails.TaskUid,
                                taskDetails.TaskDescription,
                                priorityStr,
                                linkUrl,
                                DueDate = taskDetails.DueDate.HasValue ? taskDetails.DueDate.Value.ToString("dd-MMM-yyyy") : string.Empty,
                                customModuleName,
                                EmailFooter

                            };
                            // The email template key is shared by both validation levels; only the
                            // subject key differs, LEVEL_1 here and LEVEL_2 in the other branch.
                            string template = ConfigurationManager.AppSettings["TASK_CLOSURE_EMAIL_TEMPLATE"];
                            string emailSubject = ConfigurationManager.AppSettings["TASK_CLOSURE_EMAIL_SUBJECT_LEVEL_1"];

                            _objLogger.Debug($"Sending Incident Closure Validation Email for TaskId:{taskDetails.Id}");



                            // The last argument picks the sender configured for this org, or the
                            // type's default when the map has no entry for it. A user counts as
                            // notified only when the response is non-null and `isSent` is true.
                            var notificationResponse = EmailHelper.SendEmail(template, emailSubject, inputParams, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                            if (notificationResponse != null && notificationResponse.isSent)
                            {
                                // Records the id from the loaded user record rather than the loop
                                // id. `Id.Value` throws if the loaded user has no id.
                                notifiedUsers.Add(user.Id.Value);
                                if (!string.IsNullOrWhiteSpace(notificationResponse.TemplateContent))
                                {
                                    // Uses the indexer, so a repeated user id overwrites its
                                    // earlier body instead of throwing. `notifiedUsers`, being a
                                    // list, would hold the id twice in that case.
                                    emailBodyByUserId[user.Id.Value] = notificationResponse.TemplateContent;
                                }
                            }
                        }
                    }
                    // A single notification object and a single properties object are built once
                    // and sent to every device. The configured body receives the task UID as
                    // `{0}`, and `string.Format` throws `ArgumentNullException` if the body key is
                    // missing from configuration.
                    var notification = new NotificationDBO();
                    string title = ConfigurationManager.AppSettings["TASK_CLOSURE_LEVEL_1_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                    string content = ConfigurationManager.AppSettings["TASK_CLOSURE_LEVEL_1_PUSH_NOTIFICATION_TEMPLATE_BODY"];

                    PelrivoHelper.LogInfo($"# Preparing notification body #", null, "SendTaskClosureNotification");
                    content = string.Format(content, taskDetails.TaskUid);
                    notification.Description = content;
                    notification.LinkUrl = linkUrl;

                    // Push settings mark the message as a task-closure notification for this org
                    // and task. They override the title with the configured level-1 subject.
                    PushNotificationProperties pushNotificationProperties = new PushNotificationProperties();
                    pushNotificationProperties.NotificationType = NotificationType.TASK_CLOSURE_NOTIFICATION;
                    pushNotificationProperties.OrganisationId = Convert.ToInt32(orgId);
                    pushNotificationProperties.TaskId = taskId;
                    pushNotificationProperties.TitleOverride = title;
                    // A second pass over the same ids runs after all WhatsApp and email sends.
                    // Devices are targeted whether or not that user's email succeeded.
                    foreach (int userId in superAdmins)
                    {
                        // Devices are chosen per user by event name and organisation. A null entry
                        // in the result is logged and skipped rather than sent.
                        foreach (UserDeviceDBO device in GetTargetedUserDevices(eventName, (int)orgId, userId))
                        {
                            PelrivoHelper.LogInfo($"# Checking for device existence #", null, "SendTaskClosureNotification");
                            if (device != null)
                            {
                                PelrivoHelper.LogInfo($"# User device exists #", null, "SendTaskClosureNotification");
                                _objLogger.Debug($"Sending Task Closure Level 1 Notification for Task Id:{taskDetails.Id}");

                                // The organisation name is null when the org lookup found nothing.
                                // The send result is only logged, never retried or recorded.
                                if (!AwsHelper.SendAppNotification(device, notification, org?.OrganisationName, connectionString, pushNotificationProperties))
                                {
                                    PelrivoHelper.LogInfo($"# Push notification did not send #", null, "SendTaskClosureNotification");
                                }
                                else
                                {
                                    PelrivoHelper.LogInfo($"# Push notification sent #", null, "SendTaskClosureNotification");
                                }
                            }
                            else
                            {
                                PelrivoHelper.LogInfo($"# No device exists #", null, "SendTaskClosureNotification");
                            }
                        }
                    }

                }

            }
            else if (validationLevel == (int)ValidationLevel.EHSHead)
            {
                PelrivoHelper.LogInfo("## Sending notification to EHS head user ##", null, "SendTaskClosureNotification");


                // Level 2 mirrors level 1. It differs in taking users configured for the Verified
                // status, the LEVEL_2 email subject, and the LEVEL_2 push title and body keys.
                var siteIds = taskRepo.GetValidationUsersFromPreferences(taskDetails.OrganisationId, moduleId, VerificationStatus.Verified.ToString(), taskDetails.SiteId);
                PelrivoHelper.LogInfo($"## Notification to be send for these users: {JsonConvert.SerializeObject(siteIds)}", null, "SendTaskClosureNotification");
                // As at level 1, a null or empty list skips every channel for this level.
                if (siteIds != null && siteIds.Count > 0)
                {
                    foreach (int id in siteIds)
                    {
                        // Fetch user once
                        var user = new UsersRepo(_conn).GetUserById(id);

                        // Determine WhatsApp number
                        string primaryWhatsAppNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                            ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                            : (user.CountryCode + user.MobileNumber).Replace("+", "");

                        // Send WhatsApp notification
                        if (!string.IsNullOrWhiteSpace(primaryWhatsAppNumber))
                        {
                            // Same WhatsApp template and values as level 1, so the two levels
                            // differ on WhatsApp only in who receives the message.
                            var values = new
                            {
                                user.DisplayName,
                                customModuleName,
                                taskDetails.TaskUid,
                                TaskDescription = string.IsNullOrWhiteSpace(taskDetails.TaskDescription) ? "N/A" : taskDetails.TaskDescription,
                                CategoryName = !string.IsNullOrWhiteSpace(taskDetails.CategoryName) ? taskDetails.CategoryName : "N/A",
                                linkUrl,
                                EmailFooter
                            };

                            _objLogger?.Debug($"Sending WhatsApp notification for task closure validation to user ID: {user.Id}");

                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_task_closure_validation_v5.ToString(), values, primaryWhatsAppNumber);
                        }

                        // Send email notification
                        if (!string.IsNullOrWhiteSpace(user.Email))
                        {
                            PelrivoHelper.LogInfo($"## Sending email to {user.DisplayName}, UserId : {id} for Incident Closure Validation notification ##", null, "SendTaskClosureNotification");
                            var inputParams = new
                            {
                                user.DisplayName,
                                taskDetails.TaskUid,
                                taskDetails.TaskDescription,
                                priorityStr,
                                linkUrl,
                                DueDate = taskDetails.DueDate.HasValue ? taskDetails.DueDate.Value.ToString("dd-MMM-yyyy") : string.Empty,
                                customModuleName,
                                EmailFooter
                            };
                            string template = ConfigurationManager.AppSettings["TASK_CLOSURE_EMAIL_TEMPLATE"];
                            // The level-2 subject key is the only email difference from level 1;
                            // the template and values match.
                            string emailSubject = ConfigurationManager.AppSettings["TASK_CLOSURE_EMAIL_SUBJECT_LEVEL_2"];

                            _objLogger.Debug($"Sending Incident Closure Validation Email for TaskId:{taskDetails.Id}");
                            // The org-specific sender and the `isSent` check work as at level 1.
                            // Only confirmed sends are recorded, and their bodies are kept by user
                            // id.
                            var notificationResponse = EmailHelper.SendEmail(template, emailSubject, inputParams, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                            if (notificationResponse != null && notificationResponse.isSent)
                            {
                                notifiedUsers.Add(user.Id.Value);
                                if (!string.IsNullOrWhiteSpace(notificationResponse.TemplateContent))
                                {
                                    emailBodyByUserId[user.Id.Value] = notificationResponse.TemplateContent;
                                }
                            }
                        }
                    }
                    // The level-2 push body is formatted with the task UID as `{0}`, the same way
                    // as level 1.
                    var notification = new NotificationDBO();
                    string title = ConfigurationManager.AppSettings["TASK_CLOSURE_LEVEL_2_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                    string content = ConfigurationManager.AppSettings["TASK_CLOSURE_LEVEL_2_PUSH_NOTIFICATION_TEMPLATE_BODY"];

                    PelrivoHelper.LogInfo($"# Preparing notification body #", null, "SendTaskClosureNotification");
                    content = string.Format(content, taskDetails.TaskUid);
                    notification.Description = content;
                    notification.LinkUrl = linkUrl;

                    PushNotificationProperties pushNotificationProperties = new PushNotificationProperties();
                    pushNotificationProperties.NotificationType = NotificationType.TASK_CLOSURE_NOTIFICATION;
                    pushNotificationProperties.OrganisationId = Convert.ToInt32(orgId);
                    pushNotificationProperties.TaskId = taskId;
                    pushNotificationProperties.TitleOverride = title;
                    // As at level 1, push goes to every listed user's targeted devices after all
                    // emails have been attempted.
                    foreach (int userId in siteIds)
                    {
                        foreach (UserDeviceDBO device in GetTargetedUserDevices(eventName, (int)orgId, userId))
                        {
                            PelrivoHelper.LogInfo($"# Checking for device existence #", null, "SendTaskClosureNotification");
                            if (device != null)
                            {
                                PelrivoHelper.LogInfo($"# User device exists #", null, "SendTaskClosureNotification");
                                _objLogger.Debug($"Sending Task Closure Level 2 Notification for Task Id:{taskDetails.Id}");

                                if (!AwsHelper.SendAppNotification(device, notification, org?.OrganisationName, connectionString, pushNotificationProperties))
                                {
                                    PelrivoHelper.LogInfo($"# Push notification did not send #", null, "SendTaskClosureNotification");
                                }
                                else
                                {
                                    PelrivoHelper.LogInfo($"# Push notification sent #", null, "SendTaskClosureNotification");
                                }
                            }
                            else
                            {
                                PelrivoHelper.LogInfo($"# No device exists #", null, "SendTaskClosureNotification");
                            }

                        }
                    }
                }
            }

            // Storage runs once after whichever branch ran, and only when at least one email was
            // confirmed sent. The first recorded user id is also passed as the seventh argument.
            if (notifiedUsers.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                    Convert.ToInt32(orgId),
                    Convert.ToInt32(taskId),
                    notifiedUsers,
                    emailBodyByUserId,
                    moduleId,
                    UserModuleNotificationType.Email,
                    notifiedUsers.FirstOrDefault(),
                    connectionString,
                    linkUrl
                );
            }
        }





        /// <summary>
        /// Notifies every assignee of the task, with no validation level or preference lookup.
        /// Unlike the closure path, it stores the email records before sending push, uses the
        /// rejection WhatsApp template, and marks push as a task status update. `taskId` and
        /// `orgId` must fit in an int.
        /// </summary>
        public void SendTaskRejectionNotification(string eventName, long taskId, long orgId)
        {

            var orgRepo = new OrganisationRepo(_conn);
            // Module id for the Tasks module, used only to tag the stored notification record.
            int moduleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Tasks");

            Dictionary<int, string> emailBodyByUserId = new Dictionary<int, string>();
            List<int> notifiedUsers = new List<int>();

            TasksDBO taskDetails = null;
            DivisionDBO divisionDetails = new DivisionDBO();
            TaskRepo taskRepo = new TaskRepo(_conn);

            // As in the closure path, the task loaded here supplies all template values and the
            // org used for the lookups.
            taskDetails = taskRepo.GetTaskById(Convert.ToInt32(taskId), Convert.ToInt32(orgId));

            string orgIdParameter = $"&orgID={orgId}";
            string taskViewLinkFormat = PortalLink("TASK_VIEW_LINK", orgId);
            // Same link construction as the closure path. With task 42 and org 7, the format's
            // `{0}` gets 42 and `{1}` gets "&orgID=7".
            string linkUrl = string.Format(taskViewLinkFormat, taskId, orgIdParameter);

            var org = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string EmailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
            string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(Convert.ToInt32(orgId));
            string formattedDueDate = String.Empty;
            // Same priority conversion as the closure path. It throws if the task has no priority,
            // and prints digits for an undefined value.
            string priorityStr = ((IncidentReporter.DAL.Models.Priority)taskDetails.Priority.Value).ToString();

            if (taskDetails.DueDate.HasValue && DateTime.TryParse(IncidentReporter.API.Helpers.DateConversionHelper.ConvertDateTimeToLocalString(taskDetails.DueDate.Value, timeZone), out DateTime dueDate))
            {
                formattedDueDate = dueDate.ToString("dd-MMM-yyyy");
            }

            // Falls back to "Task" when the org has no custom module name.
            string customModuleName = new TaltetorRepo(connectionString).GetCustomNameForModuleByModuleName((int)orgId, "Tasks") ?? "Task";

            // Recipients are the task's assignees. There is no null or empty guard here; an empty
            // list sends nothing, records nothing and pushes to no one.
            var taskAssigneeIds = taskRepo.GetTaskAssigneeIdsByTaskId(Convert.ToInt32(taskId), Convert.ToInt32(orgId));
            foreach (int id in taskAssigneeIds)
            {
                // Fetch user once
                var user = new UsersRepo(_conn).GetUserById(id);

                // Determine WhatsApp number
                string primaryWhatsAppNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                    ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                    : (user.CountryCode + user.MobileNumber).Replace("+", "");

                // Send WhatsApp notification
                if (!string.IsNullOrWhiteSpace(primaryWhatsAppNumber))
                {
                    // WhatsApp values match the closure ones, including the "N/A" fallbacks, but
                    // are sent with the rejection template. The phone number is built the same
                    // way, with '+' removed.
                    var values = new
                    {
                        user.DisplayName,
                        customModuleName,
                        taskDetails.TaskUid,
                        TaskDescription = string.IsNullOrWhiteSpace(taskDetails.TaskDescription) ? "N/A" : taskDetails.TaskDescription,
                        CategoryName = !string.IsNullOrWhiteSpace(taskDetails.CategoryName) ? taskDetails.CategoryName : "N/A",
                        linkUrl,
                        EmailFooter
                    };

                    _objLogger?.Debug($"Sending WhatsApp notification for task closure validation to user ID: {user.Id}");

                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_task_rejection_notification_v3.ToString(), values, primaryWhatsAppNumber);
                }

                // Send email notification
                if (!string.IsNullOrWhiteSpace(user.Email))
                {
                    PelrivoHelper.LogInfo($"## Sending email to {user.DisplayName}, UserId : {id} for task rejection ##", null, "SendTaskRejectionNotification");
                    // Here `DueDate` is passed as the raw nullable value, not a preformatted
                    // string, so how it renders depends on the email helper.
                    var inputParams = new
                    {
                        user.DisplayName,
                        taskDetails.TaskUid,
                        taskDetails.TaskDescription,
                        priorityStr,
                        linkUrl,
                        taskDetails.DueDate,
                        customModuleName,
                        EmailFooter
                    };
                    string template = ConfigurationManager.AppSettings["TASK_REJECTED_EMAIL_TEMPLATE"];
                    // The configured rejection subject receives the task UID as `{0}`, so each
                    // email names the rejected task.
                    string emailSubject = string.Format(ConfigurationManager.AppSettings["TASK_REJECTED_EMAIL_SUBJECT"], taskDetails.TaskUid);


                    _objLogger.Debug($"Sending Task rejection Email for TaskId:{taskDetails.Id}");

                    // As elsewhere, only a non-null response with `isSent` true adds the user and
                    // their rendered body to the records.
                    var notificationResponse = EmailHelper.SendEmail(template, emailSubject, inputParams, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                    if (notificationResponse != null && notificationResponse.isSent)
                    {
                        notifiedUsers.Add(user.Id.Value);
                        if (!string.IsNullOrWhiteSpace(notificationResponse.TemplateContent))
                        {
                            emailBodyByUserId[user.Id.Value] = notificationResponse.TemplateContent;
                        }
                    }
                }
            }
            // Recording happens before the push loop, so stored records reflect email results only
            // and do not depend on push outcomes.
            if (notifiedUsers.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                Convert.ToInt32(orgId),
                Convert.ToInt32(taskId),
                notifiedUsers,
                emailBodyByUserId,
                moduleId,
                UserModuleNotificationType.Email,
                notifiedUsers.FirstOrDefault(),
                connectionString,
                linkUrl
                );
            }


            // The push body is formatted with the task UID as `{0}` and shares the same link as
            // the emails.
            var notification = new NotificationDBO();
            string title = ConfigurationManager.AppSettings["TASK_REJECTED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string content = ConfigurationManager.AppSettings["TASK_REJECTED_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            UserDeviceRepo userDevice = new UserDeviceRepo(_conn);
            PelrivoHelper.LogInfo($"# Preparing notification body #", null, "SendTaskRejectionNotification");


            content = string.Format(content, taskDetails.TaskUid);
            notification.Description = content;
            notification.LinkUrl = linkUrl;

            PushNotificationProperties pushNotificationProperties = new PushNotificationProperties();
            // Rejection pushes are typed as a task status update rather than a task-closure
            // notification.
            pushNotificationProperties.NotificationType = NotificationType.TASK_STATUS_UPDATE;
            pushNotificationProperties.OrganisationId = Convert.ToInt32(orgId);
            pushNotificationProperties.TaskId = taskId;
            pushNotificationProperties.TitleOverride = title;
            // Every assignee's targeted devices are pushed to, whether or not that assignee's
            // email was sent.
            foreach (int userId in taskAssigneeIds)
            {
                foreach (UserDeviceDBO device in GetTargetedUserDevices(eventName, (int)orgId, userId))
                {
                    PelrivoHelper.LogInfo($"# Checking for device existence #", null, "SendTaskRejectionNotification");
                    if (device != null)
                    {
                        PelrivoHelper.LogInfo($"# User device exists #", null, "SendTaskRejectionNotification");
                        _objLogger.Debug($"Sending Task Rejection Notification for Task Id:{taskDetails.Id}");

                        // A failed push is only logged; the loop carries on to the next device.
                        if (!AwsHelper.SendAppNotification(device, notification, org?.OrganisationName, connectionString, pushNotificationProperties))
                        {
                            PelrivoHelper.LogInfo($"# Push notification did not send #", null, "SendTaskRejectionNotification");
                        }
                        else
                        {
                            PelrivoHelper.LogInfo($"# Push notification sent #", null, "SendTaskRejectionNotification");
                        }
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"# No device exists #", null, "SendTaskRejectionNotification");
                    }
                }
            }




        }

        /// <summary>
        /// `Convert.ToInt32` turns a null org string into 0 and throws `FormatException` on
        /// non-numeric text. The creation template from configuration is resolved to an
        /// org-specific path, and the rest is handed off with the creation key names and a null
        /// where the submit variant passes an attachment builder.
        /// </summary>
        public async Task SendAuditCreationNotificationAsync(string eventName, string auditorsUserIdsString, string auditIdString, string orgIdString)
        {
            int orgIdInt = Convert.ToInt32(orgIdString);
            string templateFromConfig = ConfigurationManager.AppSettings["AUDIT_CREATION_EMAIL_TEMPLATE"];
            // The configured template is passed through `GetOrgSpecificTemplatePath` with the org
            // id, so each organisation can use its own template file.
            string templatePath = GetOrgSpecificTemplatePath(orgIdInt, templateFromConfig);

            // Subject and push texts are passed as configuration key names, not their values. The
            // WhatsApp template is passed as the enum member's name. `ConfigureAwait(false)` lets
            // the continuation run without returning to the caller's context.
            await SendAuditNotificationInternalAsync(
                eventName,
                auditorsUserIdsString,
                auditIdString,
                orgIdString,
                templatePath,
                "AUDIT_CREATION_EMAIL_SUBJECT",
                WhatsAppEvents.telmevo_audit_creation_template_v1.ToString(),
                "AUDIT_CREATION_PUSH_NOTIFICATION_TEMPLATE_SUBJECT",
                "AUDIT_CREATION_PUSH_NOTIFICATION_TEMPLATE_BODY",
                null
            ).ConfigureAwait(false);
        }




        /// <summary>
        /// Same flow as audit creation, but with the on-submit template and subject keys, the
        /// submitted-audit WhatsApp template and the submit push keys. It also passes
        /// `BuildSubmitAuditAttachmentAsync` in place of null.
        /// </summary>
        public async Task SendAuditCreationNotificationSubmitAsync(string eventName, string auditorsUserIdsString, string auditIdString, string orgIdString)
        {
            int orgIdInt = Convert.ToInt32(orgIdString);
            string templateFromConfig = ConfigurationManager.AppSettings["AUDIT_CREATION_EMAIL_TEMPLATE_ON_SUBMIT"];
            // Resolves the on-submit template to an org-specific path, in the same way as the
            // creation path.
            string templatePath = GetOrgSpecificTemplatePath(orgIdInt, templateFromConfig);

            // The method group `BuildSubmitAuditAttachmentAsync` is passed as an argument and is
            // not invoked here. It goes to the shared helper, and the rest of the flow is
            // identical to audit creation.
            await SendAuditNotificationInternalAsync(
                eventName,
                auditorsUserIdsString,
                auditIdString,
                orgIdString,
                templatePath,
                "AUDIT_CREATION_EMAIL_SUBJECT_ON_SUBMIT",
                WhatsAppEvents.telmevo_audit_submitted_template.ToString(),
                "AUDIT_SUBMIT_PUSH_NOTIFICATION_TEMPLATE_SUBJECT",
                "AUDIT_SUBMIT_PUSH_NOTIFICATION_TEMPLATE_BODY",
                BuildSubmitAuditAttachmentAsync
            ).ConfigureAwait(false);
        }

    }
}

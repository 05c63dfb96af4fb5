/*
 * Sends Safety Kaizen notifications for the validated, rejected and created events, and a reminder
 * email that lists a user's draft health records. Each kaizen method parses recipient ids from
 * JSON and keeps only the active users of the organisation. It then loads their details and builds
 * one portal view link. For each user it sends an email and a WhatsApp message, records one module
 * notification for every user whose email went out, and pushes an app notification to each
 * targeted device. All of them use class fields such as connectionString, _conn,
 * organisationEmailFromMappings and the loggers. The async reminder logs any exception instead of
 * throwing it.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Configuration;
using NLog;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using IncidentReporter.NotificationSender.Helpers;
using System.Linq;
using Newtonsoft.Json;
using System;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        // Safety Kaizen notification methods
        public void SendSafetyKaizenValidatedNotification(string eventName, string recipientIdsJson, string safetyKaizenId, string siteName, string createdByName, string safetyKaizenUid, string statusName, long orgId, string comment)
        {
            _objLogger.Info("Executing email and WhatsApp notifications for Safety Kaizen Validated");

            // Starts as null so that either parse path below can assign it, and the null check
            // after the try can catch a JSON null.
            List<int?> recipientIds = null;

            // A List<int?> parse accepts both [1,2] and [1,null,2]. The second parse sits inside
            // the catch block, so an exception from it leaves the method.
            try
            {
                // First try to deserialize as a list of nullable integers
                recipientIds = JsonConvert.DeserializeObject<List<int?>>(recipientIdsJson);
            }
            catch
            {
                // If that fails, try to deserialize as a simple list of integers
                var simpleList = JsonConvert.DeserializeObject<List<int>>(recipientIdsJson);
                // A JSON null gives a null simpleList, which is turned into an empty list so that
                // later code can always iterate.
                recipientIds = simpleList?.Select(x => (int?)x).ToList() ?? new List<int?>();
            }

            // DeserializeObject returns null for a JSON null, and the successful first parse
            // bypasses the catch block's fallback. Normalising to an empty list makes both loops
            // below run zero times instead of failing.
            if (recipientIds == null)
                recipientIds = new List<int?>();

            // Convert.ToInt32 returns 0 for a null string and throws FormatException for
            // non-numeric text. The integer is used in the view link, the module notification and
            // the push properties.
            int safetyKaizenIdInt = Convert.ToInt32(safetyKaizenId);
            var alratecRepo = new TaltetorRepo(connectionString);
            // The module id is looked up by the fixed name "Safety Kaizen" and is only used for
            // the module-notification record written after the email loop.
            int safetyKaizenModuleId = alratecRepo.GetMimetoModuleIdByModuleName("Safety Kaizen");

            // Despite its name, this map holds each user's TemplateContent returned by a
            // successful email send, keyed by user id. It is passed on to
            // AddUserModuleNotification.
            var usernameById = new Dictionary<int, string>();
            var emailSentUserIds = new List<int>();

            var userRepo = new UsersRepo(connectionString);

            // The filtered list replaces the parsed one, so it drives both the email/WhatsApp loop
            // (through the details lookup) and the later push loop.
            recipientIds = GetActiveUserIdsForOrganisation(recipientIds, (int)orgId);
            var recipientInfos = userRepo.GetUserDetailsByIds(recipientIds);

            var orgRepo = new OrganisationRepo(_conn);
            // GetAwaiter().GetResult() blocks on the async lookup and rethrows its original
            // exception rather than an AggregateException. The footer read below uses ?. and
            // tolerates a null result.
            var orgName = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string emailFooter = GetValueFromAdditionalSettings(orgName?.AdditionalSettings, "emailFooter");

            // Example: portal base "P/" and a format of "org/{0}/kaizen/{1}" with orgId 7 and
            // kaizen id 42 give "P/org/7/kaizen/42". TrimEnd('/') stops a double slash. If both
            // settings are missing, the link is just "/".
            var safetyKaizenViewLinkFormat = ConfigurationManager.AppSettings["SAFETY_KAIZEN_VIEW_LINK"] ?? string.Empty;
            var orgPortalLink = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId) ?? string.Empty;
            string portalSafetyKaizenViewLink = $"{orgPortalLink.TrimEnd('/')}/{string.Format(safetyKaizenViewLinkFormat, orgId, safetyKaizenIdInt)}";

            // Runs once per user returned by the details lookup. Email and WhatsApp are sent
            // independently, so a failed email does not stop the WhatsApp message.
            foreach (var user in recipientInfos)
            {
                // Name fallback: DisplayName, then first and last name, then "User". Example: a
                // blank DisplayName, FirstName "Ana" and a null LastName give "Ana " trimmed to
                // "Ana".
                string username = "User";
                if (!string.IsNullOrWhiteSpace(user.DisplayName))
                {
                    username = user.DisplayName;
                }
                else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
                {
                    username = $"{user.FirstName} {user.LastName}".Trim();
                }

                // The anonymous object is the model handed to the email template. Its property
                // names differ from the WhatsApp model below, so the two cannot be merged without
                // changing the templates' field names.
                var emailBody = new
                {
                    UserName = username,
                    SafetyKaizenUid = safetyKaizenUid,
                    StatusName = statusName,
                    Comment = comment,
                    Site = siteName,
                    OrgName = orgName.OrganisationName,
                    CreatedBy = createdByName,
                    SafetyKaizenLink = portalSafetyKaizenViewLink,
                    FooterText = emailFooter
                };

                _objLogger.Info($"Sending Safety Kaizen validated email to: {user.Email}");
                // The last argument takes the organisation's sender mapping. GetValueOrDefault
                // yields the default value when the organisation has no entry.
                var emailResult = EmailHelper.SendEmail(
                    ConfigurationManager.AppSettings["SAFETY_KAIZEN_UPDATED_EMAIL_TEMPLATE"],
                    ConfigurationManager.AppSettings["SAFETY_KAIZEN_UPDATED_EMAIL_SUBJECT"],
                    emailBody,
                    user.Email,
                    "",
                    null,
                    null,
                    null,
                    organisationEmailFromMappings.GetValueOrDefault((int)orgId)
                );

                // Only confirmed sends are counted. A null result or isSent false leaves the user
                // out of the module notification.
                if (emailResult != null && emailResult.isSent)
                {
                    emailSentUserIds.Add(user.Id.Value);
                    if (!string.IsNullOrWhiteSpace(emailResult.TemplateContent))
                    {
                        // The indexer assignment means a user id that appears twice keeps the last
                        // content instead of throwing.
                        usernameById[user.Id.Value] = emailResult.TemplateContent;
                    }
                }

                // The WhatsApp number is preferred, and the mobile number is used when it is
                // blank. The country code is prefixed and every '+' removed. Example: "+1" and
                // "555" give "1555".
                string recipient = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? $"{user.CountryCode}{user.WhatsAppNumber}".Replace("+", "") : $"{user.CountryCode}{user.MobileNumber}".Replace("+", "");
                // The WhatsApp model renames fields (Username, RecordId, RecordStatus,
                // IncidentReportLink) but carries the same values as the email model.
                var whatsAppBody = new
                {
                    Username = username,
                    RecordId = safetyKaizenUid,
                    RecordStatus = statusName,
                    Comment = comment,
                    Site = siteName,
                    OrgName = orgName.OrganisationName,
                    CreatedBy = createdByName,
                    IncidentReportLink = portalSafetyKaizenViewLink,
                    FooterText = emailFooter
                };
                _objLogger.Info($"Sending Safety Kaizen validated WhatsApp message to: {recipient}");
                // The template name is the enum member's name as a string, so renaming that member
                // changes the template requested.
                WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_safety_kaizen_update_template_v1.ToString(), whatsAppBody, recipient);
            }

            // If there are any email recipients, add notification once
            if (emailSentUserIds.Any())
            {
                // One call covers every emailed user. The first emailed user id is passed
                // separately, so the argument order of this list matters.
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                    Convert.ToInt32(orgId),
                    safetyKaizenIdInt,
                    emailSentUserIds,
                    usernameById,
                    safetyKaizenModuleId,
                    UserModuleNotificationType.Email,
                    emailSentUserIds.FirstOrDefault(),
                    connectionString,
                    portalSafetyKaizenViewLink
                );
            }

            // A single notification object and property set are built once and shared by every
            // device send in the loop below.
            var notificationDBO = new NotificationDBO();
            var safetyKaizenValidatedPushNotificationTemplateSubject = ConfigurationManager.AppSettings["SAFETY_KAIZEN_VALIDATED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var safetyKaizenValidatedPushNotificationTemplateBody = ConfigurationManager.AppSettings["SAFETY_KAIZEN_VALIDATED_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var userDeviceRepo = new UserDeviceRepo(connectionString);
            LogInfo($"# Preparing notification body #", null, nameof(SendSafetyKaizenValidatedNotification));
            // The UID fills placeholder {0} of the configured body. string.Format throws
            // ArgumentNullException if the body setting is absent, so that setting must exist.
            safetyKaizenValidatedPushNotificationTemplateBody = string.Format(
                safetyKaizenValidatedPushNotificationTemplateBody,
                safetyKaizenUid);
            notificationDBO.Description = safetyKaizenValidatedPushNotificationTemplateBody;
            notificationDBO.LinkUrl = portalSafetyKaizenViewLink;

            // TitleOverride takes the configured subject, and KaizenId ties the push to this
            // record alongside the organisation id.
            var properties = new PushNotificationProperties()
            {
                NotificationType = NotificationType.SAFETY_KAIZEN_NOTIFICATION,
                OrganisationId = (int)orgId,
                KaizenId = safetyKaizenIdInt,
                TitleOverride = safetyKaizenValidatedPushNotificationTemplateSubject
            };

            // Iterates the filtered ids rather than the loaded user details, so a user can get a
            // push even when no details row was returned.
            foreach (var recipientId in recipientIds)
            {
                // The event name is passed so that device targeting can depend on which kaizen
                // event fired.
                var userDeviceList = GetTargetedUserDevices(eventName, (int)orgId, recipientId.Value);

                foreach (var userDevice in userDeviceList)
                {
                    LogInfo($"# Checking for device existence #", null, nameof(SendSafetyKaizenValidatedNotification));
                    // Null entries in the device list are logged and skipped instead of being
                    // sent.
                    if (userDevice != null)
                    {
                        LogInfo($"# User device exists #", null, nameof(SendSafetyKaizenValidatedNotification));
                        _objLogger.Debug($"Sending Kaizen Validated Notification for Safety Kaizen Id:{safetyKaizenIdInt.ToString()}");
                        // A false return is only logged. There is no retry, and the loop continues
                        // with the next device.
                        if (!AwsHelper.SendAppNotification(userDevice, notificationDBO, orgName?.OrganisationName, connectionString, properties))
                        { // SendAppNotification
                            LogInfo($"# Push notification did not send #", null, nameof(SendSafetyKaizenValidatedNotification));
                        }
                        else
                        {
                            LogInfo($"# Push notification sent #", null, nameof(SendSafetyKaizenValidatedNotification));
                        }
                    }
                    else
                    {
                        LogInfo($"# No device exists #", null, nameof(SendSafetyKaizenValidatedNotification));
                    }
                }
            }

        }
        /// <summary>
        /// Same flow as the validated method: parse and filter recipients, then email, WhatsApp,
        /// module notification and push. Only the log wording and the push settings differ. The
        /// email uses the same updated template and subject as the validated event.
        /// </summary>
        public void SendSafetyKaizenRejectedNotification(string eventName, string recipientIdsJson, string safetyKaizenId, string siteName, string CreatedByName, string safetyKaizenUid, string statusName, long orgId, string comment)
        {
            _objLogger.Info("Executing email and WhatsApp notifications for Safety Kaizen Rejected");

            List<int?> recipientIds = null;

            try
            {
                // First try to deserialize as a list of nullable integers
                recipientIds = JsonConvert.DeserializeObject<List<int?>>(recipientIdsJson);
            }
            catch
            {
                // If that fails, try to deserialize as a simple list of integers
                var simpleList = JsonConvert.DeserializeObject<List<int>>(recipientIdsJson);
                // A JSON null in the fallback parse becomes an empty list, exactly as in the
                // validated method.
                recipientIds = simpleList?.Select(x => (int?)x).ToList() ?? new List<int?>();
            }

            if (recipientIds == null)
                recipientIds = new List<int?>();

            int safetyKaizenIdInt = Convert.ToInt32(safetyKaizenId);
            var alratecRepo = new TaltetorRepo(connectionString);
            int safetyKaizenModuleId = alratecRepo.GetMimetoModuleIdByModuleName("Safety Kaizen");

            var usernameById = new Dictionary<int, string>();
            var emailSentUserIds = new List<int>();

            var userRepo = new UsersRepo(connectionString);

            // Filtering to active users of the organisation happens before the details lookup, and
            // the push loop reuses the filtered list.
            recipientIds = GetActiveUserIdsForOrganisation(recipientIds, (int)orgId);
            var recipientInfos = userRepo.GetUserDetailsByIds(recipientIds);

            var orgRepo = new OrganisationRepo(_conn);
            var orgName = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string emailFooter = GetValueFromAdditionalSettings(orgName?.AdditionalSettings, "emailFooter");

            var safetyKaizenViewLinkFormat = ConfigurationManager.AppSettings["SAFETY_KAIZEN_VIEW_LINK"] ?? string.Empty;
            var orgPortalLink = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId) ?? string.Empty;
            // The view link is built the same way as for the validated event, so both events point
            // at the same record page.
            string portalSafetyKaizenViewLink = $"{orgPortalLink.TrimEnd('/')}/{string.Format(safetyKaizenViewLinkFormat, orgId, safetyKaizenIdInt)}";

            foreach (var user in recipientInfos)
            {
                // Same name fallback: DisplayName, then the trimmed first and last name, then
                // "User".
                string username = "User";
                if (!string.IsNullOrWhiteSpace(user.DisplayName))
                {
                    username = user.DisplayName;
                }
                else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
                {
                    username = $"{user.FirstName} {user.LastName}".Trim();
                }

                var emailBody = new
                {
                    UserName = username,
                    SafetyKaizenUid = safetyKaizenUid,
                    StatusName = statusName,
                    Comment = comment,
                    Site = siteName,
                    OrgName = orgName.OrganisationName,
                    CreatedBy = CreatedByName,
                    SafetyKaizenLink = portalSafetyKaizenViewLink,
                    FooterText = emailFooter
                };

                _objLogger.Info($"Sending Safety Kaizen rejected email to: {user.Email}");
                // The UPDATED template and subject are shared with the validated event, so the
                // status and comment in the model carry the difference.
                var emailResult = EmailHelper.SendEmail(
                    ConfigurationManager.AppSettings["SAFETY_KAIZEN_UPDATED_EMAIL_TEMPLATE"],
                    ConfigurationManager.AppSettings["SAFETY_KAIZEN_UPDATED_EMAIL_SUBJECT"],
                    emailBody,
                    user.Email,
                    "",
                    null,
                    null,
                    null,
                    organisationEmailFromMappings.GetValueOrDefault((int)orgId)
                );

                if (emailResult != null && emailResult.isSent)
                {
                    // Only users with a confirmed send go into the one module-notification record
                    // written after the loop.
                    emailSentUserIds.Add(user.Id.Value);
                    if (!string.IsNullOrWhiteSpace(emailResult.TemplateContent))
                    {
                        usernameById[user.Id.Value] = emailResult.TemplateContent;
                    }
                }

                // The WhatsApp number is preferred over the mobile number, with the country code
                // prefixed and '+' removed.
                string recipient = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? $"{user.CountryCode}{user.WhatsAppNumber}".Replace("+", "") : $"{user.CountryCode}{user.MobileNumber}".Replace("+", "");
                var whatsAppBody = new
                {
                    Username = username,
                    RecordId = safetyKaizenUid,
                    RecordStatus = statusName,
                    Comment = comment,
                    Site = siteName,
                    OrgName = orgName.OrganisationName,
                    CreatedBy = CreatedByName,
                    IncidentReportLink = portalSafetyKaizenViewLink,
                    FooterText = emailFooter
                };
                _objLogger.Info($"Sending Safety Kaizen rejected WhatsApp message to: {recipient}");
                // Uses the same update WhatsApp template as the validated event.
                WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_safety_kaizen_update_template_v1.ToString(), whatsAppBody, recipient);
            }

            // If there are any email recipients, add notification once
            if (emailSentUserIds.Any())
            {
                // One record for all emailed users, with the first emailed id passed as its own
                // argument.
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                    Convert.ToInt32(orgId),
                    safetyKaizenIdInt,
                    emailSentUserIds,
                    usernameById,
                    safetyKaizenModuleId,
                    UserModuleNotificationType.Email,
                    emailSentUserIds.FirstOrDefault(),
                    connectionString,
                    portalSafetyKaizenViewLink
                );
            }

            var notificationDBO = new NotificationDBO();
            // The variables carry "Validated" in their names but are loaded from the REJECTED push
            // settings.
            var safetyKaizenValidatedPushNotificationTemplateSubject = ConfigurationManager.AppSettings["SAFETY_KAIZEN_REJECTED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var safetyKaizenValidatedPushNotificationTemplateBody = ConfigurationManager.AppSettings["SAFETY_KAIZEN_REJECTED_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var userDeviceRepo = new UserDeviceRepo(connectionString);
            LogInfo($"# Preparing notification body #", null, nameof(SendSafetyKaizenRejectedNotification));
            // The UID fills {0} of the rejected body, and the setting must be present for
            // string.Format to succeed.
            safetyKaizenValidatedPushNotificationTemplateBody = string.Format(
                safetyKaizenValidatedPushNotificationTemplateBody,
                safetyKaizenUid);
            notificationDBO.Description = safetyKaizenValidatedPushNotificationTemplateBody;
            notificationDBO.LinkUrl = portalSafetyKaizenViewLink;

            var properties = new PushNotificationProperties()
            {
                NotificationType = NotificationType.SAFETY_KAIZEN_NOTIFICATION,
                OrganisationId = (int)orgId,
                KaizenId = safetyKaizenIdInt,
                TitleOverride = safetyKaizenValidatedPushNotificationTemplateSubject
            };

            // Pushes go to every filtered recipient id, device by device, with failures only
            // logged.
            foreach (var recipientId in recipientIds)
            {
                var userDeviceList = GetTargetedUserDevices(eventName, (int)orgId, recipientId.Value);

                foreach (var userDevice in userDeviceList)
                {
                    LogInfo($"# Checking for device existence #", null, nameof(SendSafetyKaizenRejectedNotification));
                    if (userDevice != null)
                    {
                        LogInfo($"# User device exists #", null, nameof(SendSafetyKaizenRejectedNotification));
                        _objLogger.Debug($"Sending Kaizen Rejected Notification for Safety Kaizen Id:{safetyKaizenIdInt.ToString()}");
                        if (!AwsHelper.SendAppNotification(userDevice, notificationDBO, orgName?.OrganisationName, connectionString, properties))
                        { // SendAppNotification
                            LogInfo($"# Push notification did not send #", null, nameof(SendSafetyKaizenRejectedNotification));
                        }
                        else
                        {
                            LogInfo($"# Push notification sent #", null, nameof(SendSafetyKaizenRejectedNotification));
                        }
                    }
                    else
                    {
                        LogInfo($"# No device exists #", null, nameof(SendSafetyKaizenRejectedNotification));
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the other two events, with these differences: the organisation name in the
        /// models comes from the organisationName parameter, not the lookup, there is no status or
        /// comment, and the created email, WhatsApp and push templates are used.
        /// </summary>
        public void SendSafetyKaizenCreatedNotification(string eventName, string recipientIdsJson, string safetyKaizenId, string siteName, string createdByName, string safetyKaizenUid, string organisationName, long orgId)
        {
            _objLogger.Info("Executing email and WhatsApp notifications for Safety Kaizen Created");

            List<int?> recipientIds = null;

            try
            {
                // First try to deserialize as a list of nullable integers
                recipientIds = JsonConvert.DeserializeObject<List<int?>>(recipientIdsJson);
            }
            catch
            {
                // If that fails, try to deserialize as a simple list of integers
                var simpleList = JsonConvert.DeserializeObject<List<int>>(recipientIdsJson);
                // A JSON null in the fallback parse yields an empty list here too.
                recipientIds = simpleList?.Select(x => (int?)x).ToList() ?? new List<int?>();
            }

            if (recipientIds == null)
                recipientIds = new List<int?>();

            int safetyKaizenIdInt = Convert.ToInt32(safetyKaizenId);
            var alratecRepo = new TaltetorRepo(connectionString);
            int safetyKaizenModuleId = alratecRepo.GetMimetoModuleIdByModuleName("Safety Kaizen");

            var usernameById = new Dictionary<int, string>();
            var emailSentUserIds = new List<int>();

            var userRepo = new UsersRepo(connectionString);

            // Recipients are narrowed to active users of the organisation before anything is sent.
            recipientIds = GetActiveUserIdsForOrganisation(recipientIds, (int)orgId);
            var recipientInfos = userRepo.GetUserDetailsByIds(recipientIds);

            var orgRepo = new OrganisationRepo(_conn);
            // The organisation is still looked up for the email footer and the push sender name,
            // even though the models use the parameter.
            var orgName = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string emailFooter = GetValueFromAdditionalSettings(orgName?.AdditionalSettings, "emailFooter");

            var safetyKaizenViewLinkFormat = ConfigurationManager.AppSettings["SAFETY_KAIZEN_VIEW_LINK"] ?? string.Empty;
            var orgPortalLink = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId) ?? string.Empty;
            // Example: with orgId 3 and kaizen id 10, placeholders {0} and {1} of the format
            // become 3 and 10 after the trimmed portal base.
            string portalSafetyKaizenViewLink = $"{orgPortalLink.TrimEnd('/')}/{string.Format(safetyKaizenViewLinkFormat, orgId, safetyKaizenIdInt)}";

            foreach (var user in recipientInfos)
            {
                // Same name fallback as the other events.
                string username = "User";
                if (!string.IsNullOrWhiteSpace(user.DisplayName))
                {
                    username = user.DisplayName;
                }
                else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
                {
                    username = $"{user.FirstName} {user.LastName}".Trim();
                }

                // The created model has no StatusName or Comment, and OrgName comes from the
                // caller-supplied organisationName.
                var emailBody = new
                {
                    UserName = username,
                    SafetyKaizenUid = safetyKaizenUid,
                    Site = siteName,
                    OrgName = organisationName,
                    CreatedBy = createdByName,
                    SafetyKaizenLink = portalSafetyKaizenViewLink,
                    FooterText = emailFooter
                };

                _objLogger.Info($"Sending Safety Kaizen created email to: {user.Email}");
                // The created template and subject settings are used here.
                var emailResult = EmailHelper.SendEmail(
                    ConfigurationManager.AppSettings["SAFETY_KAIZEN_CREATED_EMAIL_TEMPLATE"],
                    ConfigurationManager.AppSettings["SAFETY_KAIZEN_CREATED_EMAIL_SUBJECT"],
                    emailBody,
                    user.Email,
                    "",
                    null,
                    null,
                    null,
                    organisationEmailFromMappings.GetValueOrDefault((int)orgId)
                );

                // Successful sends are collected for the single module-notification record below.
                if (emailResult != null && emailResult.isSent)
                {
                    emailSentUserIds.Add(user.Id.Value);
                    if (!string.IsNullOrWhiteSpace(emailResult.TemplateContent))
                    {
                        usernameById[user.Id.Value] = emailResult.TemplateContent;
                    }
                }

                // Country code plus the WhatsApp number, or the mobile number when the WhatsApp
                // number is blank, with '+' stripped.
                string recipient = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? $"{user.CountryCode}{user.WhatsAppNumber}".Replace("+", "") : $"{user.CountryCode}{user.MobileNumber}".Replace("+", "");
                var whatsAppBody = new
                {
                    Username = username,
                    RecordId = safetyKaizenUid,
                    Site = siteName,
                    OrgName = organisationName,
                    CreatedBy = createdByName,
                    IncidentReportLink = portalSafetyKaizenViewLink,
                    FooterText = emailFooter
                };
                _objLogger.Info($"Sending Safety Kaizen created WhatsApp message to: {recipient}");
                // Uses the creation WhatsApp template, unlike the update template of the other two
                // events.
                WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_safety_kaizen_creation_template_v1.ToString(), whatsAppBody, recipient);
            }

            // If there are any email recipients, add notification once
            if (emailSentUserIds.Any())
            {
                // Written once, and only if at least one email was confirmed sent.
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                    Convert.ToInt32(orgId),
                    safetyKaizenIdInt,
                    emailSentUserIds,
                    usernameById,
                    safetyKaizenModuleId,
                    UserModuleNotificationType.Email,
                    emailSentUserIds.FirstOrDefault(),
                    connectionString,
                    portalSafetyKaizenViewLink
                );
            }

            var notificationDBO = new NotificationDBO();
            var safetyKaizenCreatedPushNotificationTemplateSubject = ConfigurationManager.AppSettings["SAFETY_KAIZEN_CREATED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var safetyKaizenCreatedPushNotificationTemplateBody = ConfigurationManager.AppSettings["SAFETY_KAIZEN_CREATED_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var userDeviceRepo = new UserDeviceRepo(connectionString);
            LogInfo($"# Preparing notification body #", null, nameof(SendSafetyKaizenCreatedNotification));
            // The UID fills {0} of the created push body. A missing setting makes string.Format
            // throw.
            safetyKaizenCreatedPushNotificationTemplateBody = string.Format(
                safetyKaizenCreatedPushNotificationTemplateBody,
                safetyKaizenUid);
            notificationDBO.Description = safetyKaizenCreatedPushNotificationTemplateBody;
            notificationDBO.LinkUrl = portalSafetyKaizenViewLink;

            var properties = new PushNotificationProperties()
            {
                NotificationType = NotificationType.SAFETY_KAIZEN_NOTIFICATION,
                OrganisationId = (int)orgId,
                KaizenId = safetyKaizenIdInt,
                TitleOverride = safetyKaizenCreatedPushNotificationTemplateSubject
            };

            // Each filtered recipient's targeted devices are pushed in turn, and a failed push is
            // logged without stopping the loop.
            foreach (var recipientId in recipientIds)
            {
                var userDeviceList = GetTargetedUserDevices(eventName, (int)orgId, recipientId.Value);

                foreach (var userDevice in userDeviceList)
                {
                    LogInfo($"# Checking for device existence #", null, nameof(SendSafetyKaizenCreatedNotification));
                    if (userDevice != null)
                    {
                        LogInfo($"# User device exists #", null, nameof(SendSafetyKaizenCreatedNotification));
                        _objLogger.Debug($"Sending Kaizen Created Notification for Safety Kaizen Id:{safetyKaizenIdInt.ToString()}");
                        if (!AwsHelper.SendAppNotification(userDevice, notificationDBO, orgName?.OrganisationName, connectionString, properties))
                        { // SendAppNotification
                            LogInfo($"# Push notification did not send #", null, nameof(SendSafetyKaizenCreatedNotification));
                        }
                        else
                        {
                            LogInfo($"# Push notification sent #", null, nameof(SendSafetyKaizenCreatedNotification));
                        }
                    }
                    else
                    {
                        LogInfo($"# No device exists #", null, nameof(SendSafetyKaizenCreatedNotification));
                    }
                }
            }
        }

        /*----Draft Health Record Reminder ------*/
        public async Task SendDraftHealthRecordReminderEmail(int orgId, int userId, string toAddress, string draftRecordIdsJson)
        {
            // Sends one reminder email to toAddress listing the given draft health records as
            // linked UIDs. It returns early, with a warning, on unparsable JSON, an empty id list
            // or no matching records. The outer catch logs every exception, so the returned Task
            // never faults.
            try
            {
                _objLogger.Info("Sending Draft Health Record Reminder Email → To=" + toAddress);

                // These repositories are built on _conn, while the kaizen methods build UsersRepo
                // on connectionString.
                var userRepo = new UsersRepo(_conn);
                var healthRepo = new HealthRepo(_conn);
                var orgRepo = new OrganisationRepo(_conn);
                // A null user falls through to "User": the interpolation gives " ", which trims to
                // an empty string.
                var user = userRepo.GetUserById(userId);
                string userName = !string.IsNullOrWhiteSpace(user?.DisplayName)
                    ? user.DisplayName
                    : ($"{user?.FirstName} {user?.LastName}").Trim().Length > 0
                        ? $"{user?.FirstName} {user?.LastName}".Trim()
                        : "User";

                var draftRecordIds = new List<int>();
                try
                {
                    // Unlike the kaizen methods there is no nullable fallback. Any parse error
                    // returns after a warning, and a JSON null becomes an empty list.
                    draftRecordIds = JsonConvert.DeserializeObject<List<int>>(draftRecordIdsJson) ?? new List<int>();
                }
                catch (Exception)
                {
                    _objLogger.Warn("Failed to parse draftRecordIdsJson: " + draftRecordIdsJson);
                    return;
                }

                // An empty list, either parsed as [] or from a JSON null, sends nothing.
                if (!draftRecordIds.Any())
                {
                    _objLogger.Warn("Parsed draft record list is empty. Skipping email.");
                    return;
                }

                // The lookup is scoped by orgId, so ids from another organisation should not
                // return rows, and the empty-result check below then skips the email.
                var draftHealthRecords = await healthRepo.GetHealthRecordIdAndUidsAsync(orgId, draftRecordIds);

                if (draftHealthRecords == null || draftHealthRecords.Count == 0)
                {
                    _objLogger.Warn("No UIDs found for the provided health record IDs. Skipping email.");
                    return;
                }

                // Generate clickable URLs
                string linkFormat = PortalLink("HEALTH_RECORD_VIEW_LINK", orgId);
                // Each record becomes one table row whose link fills {0} of the portal format with
                // the record id, joined with no separator. Example: records (5,"U5") and (9,"U9")
                // give two rows linking id 5 and id 9.
                string rowsHtml = string.Join("", draftHealthRecords.Select(r =>
                    $"<tr><td><a href=\"{string.Format(linkFormat, r.Id)}\">{r.Uid}</a></td></tr>"
                ));

                // Awaited here instead of blocked on. A null organisation only drops the footer.
                var orgName = await orgRepo.GetOrgById(orgId);
                // Unlike the kaizen methods, a missing footer becomes an empty string instead of
                // null.
                string emailFooter = GetValueFromAdditionalSettings(orgName?.AdditionalSettings, "emailFooter") ?? "";

                // DraftUids carries ready-made HTML rows, not a list of UIDs.
                var responseData = new
                {
                    UserName = userName,
                    DraftUids = rowsHtml,
                    FooterText = emailFooter
                };

                // The recipient is the toAddress parameter, not the looked-up user's email. The
                // sender comes from the organisation mapping or the default value.
                var result = EmailHelper.SendEmail(
                    System.Configuration.ConfigurationManager.AppSettings["DRAFT_HEALTH_RECORD_REMINDER_EMAIL_TEMPLATE"],
                    System.Configuration.ConfigurationManager.AppSettings["DRAFT_HEALTH_RECORD_REMINDER_EMAIL_SUBJECT"],
                    responseData,
                    toAddress,
                    "",
                    null,
                    null,
                    null,
                    organisationEmailFromMappings.GetValueOrDefault(orgId)
                );

                // A null result compares as not equal to true, so it is logged as a failure.
                if (result?.isSent == true)
                {
                    _objLogger.Info("Draft Health Reminder Email Sent → " + toAddress);
                }
                else
                {
                    _objLogger.Warn("Failed to send Draft Health Reminder Email → " + toAddress);
                }
            }
            catch (Exception ex)
            {
                // Catches everything, including repository and template errors, and logs it with
                // the recipient address.
                _objLogger.Error(ex, "Error sending Draft Health Reminder Email → To=" + toAddress);
            }
        }
    }
}

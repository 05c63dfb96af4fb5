/*
 * Sends HIRA alerts by email, WhatsApp and app push, records the sent emails as in-app
 * notifications, and builds email subjects from organisation preferences. Each public HIRA sender
 * first calls PrepareHiraNotificationContext to resolve active users, the HIRA module id, the view
 * link and one template-argument object. It then runs the matching Process* method for emails (and
 * WhatsApp for creation), and finally pushes one message to every device of each user. The static
 * subject helpers pick a subject from a page-flag list in OrganisationPreferences, falling back to
 * a default or AppSettings value. FetchOverAllAuditScore turns an audit's checks JSON into a
 * one-line score summary.
 */
using IncidentReporter.API.Helpers;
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

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Steps run in a fixed order: the context must exist before emails go out, and emails and
        /// the in-app record finish before any push is tried. Unlike the creation sender, no
        /// WhatsApp message is sent here.
        /// </summary>
        public void SendNotificationToInformAdminForHiraModification(string eventName, string userIds, long hiraId, string hiraUid, string initiatorName, string initiatedOn, long orgId)
        {
            HiraNotificationContext context = PrepareHiraNotificationContext(userIds, hiraId, hiraUid, initiatorName, initiatedOn, orgId);
            ProcessHiraModificationNotifications(context);
            NotificationDBO objNotificationDto = new NotificationDBO();
            var hiraTitle = ConfigurationManager.AppSettings["HIRA_MODIFICATION_POST_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var hiraMessage = ConfigurationManager.AppSettings["HIRA_MODIFICATION_POST_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            // TemplateArgs is read by reflection because it holds an anonymous object. A missing
            // property or a null OrganisationName both yield "Organisation".
            string orgName = context.TemplateArgs.GetType().GetProperty("OrganisationName")
                           ?.GetValue(context.TemplateArgs, null)?.ToString() ?? "Organisation";
            UserDeviceRepo repoUserDevice = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", null, "SendNotificationToInformAdminForHiraModification");

            // The configured body takes the HIRA uid as {0}; with a body of "HIRA {0} updated" and
            // uid "H-12" the description becomes "HIRA H-12 updated".
            hiraMessage = string.Format(hiraMessage, hiraUid);
            objNotificationDto.Description = hiraMessage;
            objNotificationDto.LinkUrl = context.Link;

            // Convert.ToInt32 on a long throws OverflowException if orgId or hiraId exceed the int
            // range, before any push is sent.
            PushNotificationProperties notificationProperties = new PushNotificationProperties
            {
                NotificationType = NotificationType.HIRA_NOTIFICATION,
                OrganisationId = Convert.ToInt32(orgId),
                HiraId = Convert.ToInt32(hiraId),
                TitleOverride = hiraTitle
            };

            // One notification object and one set of properties are shared by every user and
            // device, so all recipients get identical text and link.
            foreach (var userId in context.UserIds) { 
          
                // eventName is used only here, to choose which of this user's devices are
                // targeted.
                var listOfUsersDevices = GetTargetedUserDevices(eventName, (int)orgId, userId);

            foreach(var userDevice in listOfUsersDevices)
                {
                    LogInfo("# Checking for device existence #", null, "SendNotificationToInformAdminForHiraModification");
                    // Null entries in the device list are logged and skipped; a failed push is
                    // only logged, and the loop goes on to the next device.
                    if (userDevice != null)
                    {
                        LogInfo("# User device exists #", null, "SendNotificationToInformAdminForHiraModification");
                        _objLogger.Debug("Sending HIRA Modification Notification for HIRA Id:" + hiraId.ToString());
                        // Push notification
                        if (!AwsHelper.SendAppNotification(userDevice, objNotificationDto, orgName, connectionString, notificationProperties))
                        {
                            LogInfo("# Push notification did not send #", null, "SendNotificationToInformAdminForHiraModification");
                        }
                        else
                        {
                            LogInfo("# Push notification sent #", null, "SendNotificationToInformAdminForHiraModification");
                        }
                    }
                    else
                    {
                        LogInfo("# No device exists #", null, "SendNotificationToInformAdminForHiraModification");
                    }

                }
            }
        }

        /// <summary>
        /// Emails each active user with the modification template, then hands the results to
        /// AddUserModuleNotification with module type Email.
        /// </summary>
        private void ProcessHiraModificationNotifications(HiraNotificationContext context)
        {
            // Keyed by user Id, so a user listed twice keeps only the content of the last
            // successful send.
            var toSendNotifications = new Dictionary<int, string>();
            foreach (var user in context.Users)
            {
                var response = EmailHelper.SendEmail(
                    ConfigurationManager.AppSettings["HIRA_MODIFICATION_POST_SUBMIT_TEMPLATE"],
                    ConfigurationManager.AppSettings["HIRA_MODIFICATION_POST_SUBMIT_SUBJECT"],
                    context.TemplateArgs,
                    user.Email,
                    "",
                    null, null, null,
                    organisationEmailFromMappings.GetValueOrDefault((int)context.OrgId));

                // Only sends that report success and return non-blank template content are
                // recorded; failed users stay in UserIds but have no entry here.
                if (response != null && response.isSent && !string.IsNullOrWhiteSpace(response.TemplateContent))
                {
                    toSendNotifications[(int)user.Id] = response.TemplateContent;
                }
            }

            // The first user id is passed alongside the full list; with no active users
            // FirstOrDefault on the int list gives 0.
            Helpers.AddUserModuleNotificationHelper.AddUserModuleNotification(
                 (int)context.OrgId,
                 (int)context.HiraId,
                 context.UserIds,
                 toSendNotifications,
                 context.ModuleId,
                 UserModuleNotificationType.Email,
                 context.UserIds.FirstOrDefault(),
                 connectionString,
                 context.Link);
        }

        /// <summary>
        /// Same flow as the modification sender, but with the creation-for-all-sites templates, and
        /// ProcessHiraNotifications also sends WhatsApp messages.
        /// </summary>
        public void SendNotificationToInformUsersForHiraCreationForAllSites(string eventName, string userIds, long hiraId, string hiraUid, string initiatorName, string initiatedOn, long orgId)
        {
            HiraNotificationContext context = PrepareHiraNotificationContext(userIds, hiraId, hiraUid, initiatorName, initiatedOn, orgId);

            ProcessHiraNotifications(context);

            NotificationDBO objNotificationDto = new NotificationDBO();
            var hiraTitle = ConfigurationManager.AppSettings["HIRA_CREATION_FOR_ALL_SITE_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var hiraMessage = ConfigurationManager.AppSettings["HIRA_CREATION_FOR_ALL_SITE_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            string orgName = context.TemplateArgs.GetType().GetProperty("OrganisationName")
                          ?.GetValue(context.TemplateArgs, null)?.ToString() ?? "Organisation";
            UserDeviceRepo repoUserDevice = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", null, "SendNotificationToInformUsersForHiraCreationForAllSites");

            hiraMessage = string.Format(hiraMessage, hiraUid);
            objNotificationDto.Description = hiraMessage;
            objNotificationDto.LinkUrl = context.Link;

            PushNotificationProperties notificationProperties = new PushNotificationProperties
            {
                NotificationType = NotificationType.HIRA_NOTIFICATION,
                OrganisationId = Convert.ToInt32(orgId),
                HiraId = Convert.ToInt32(hiraId),
                TitleOverride = hiraTitle
            };


            foreach (var userId in context.UserIds)
            {

                var listOfUsersDevices = GetTargetedUserDevices(eventName, (int)orgId, userId);

                foreach (var userDevice in listOfUsersDevices)
                {
                    LogInfo("# Checking for device existence #", null, "SendNotificationToInformUsersForHiraCreationForAllSites");
                    if (userDevice != null)
                    {
                        LogInfo("# User device exists #", null, "SendNotificationToInformUsersForHiraCreationForAllSites");
                        _objLogger.Debug("Sending HIRA Creation for all sites Notification for HIRA Id:" + hiraId.ToString());
                        // Push notification
                        if (!AwsHelper.SendAppNotification(userDevice, objNotificationDto, orgName, connectionString, notificationProperties))
                        {
                            LogInfo("# Push notification did not send #", null, "SendNotificationToInformUsersForHiraCreationForAllSites");
                        }
                        else
                        {
                            LogInfo("# Push notification sent #", null, "SendNotificationToInformUsersForHiraCreationForAllSites");
                        }
                    }
                    else
                    {
                        LogInfo("# No device exists #", null, "SendNotificationToInformUsersForHiraCreationForAllSites");
                    }

                }
            }
        }


        /// <summary>
        /// Builds everything both HIRA senders share, so its database lookups run once per call
        /// rather than once per user.
        /// </summary>
        private HiraNotificationContext PrepareHiraNotificationContext(string userIds, long hiraId, string hiraUid, string initiatorName, string initiatedOn, long orgId)
        {
            // userIds is a JSON array such as "[5,null,7]", giving {5, null, 7}; the JSON text
            // "null" deserializes to null and the next line then throws.
            var userIdList = JsonConvert.DeserializeObject<List<int?>>(userIds);
            // Nulls are dropped here, and the list is rebuilt after the active-user filter below,
            // so UserIds, like Users, holds only active ones. UserIds drives the push
            // loop and the in-app record; Users drives email and WhatsApp.
            var validUserIds = userIdList.Where(x => x.HasValue).Select(x => x.Value).ToList();

            UsersRepo userRepo = new UsersRepo(_conn);
            // The list is replaced by the active-user result for this organisation, and both the
            // id list and the user details below come from it.
            userIdList = GetActiveUserIdsForOrganisation(userIdList, (int)orgId);
            validUserIds = userIdList.Where(x => x.HasValue).Select(x => x.Value).ToList();
            var users = userRepo.GetUserDetailsByIds(userIdList);
            TaltetorRepo taltetorRepo = new TaltetorRepo(_conn);
            var moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("HIRA");
            OrganisationRepo repoOrg = new OrganisationRepo(_conn);
            // GetOrgById is awaited synchronously here, since this method is not async.
            var organisation = repoOrg.GetOrgById((int)orgId).GetAwaiter().GetResult();

            var organisationFooterEncoded = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            // With hiraId 42 and orgId 7 this gives "42?dlType=viewHIRA&orgId=7", which is placed
            // into the {0} slot of the HIRA_VIEW_LINK setting.
            var viewLink = string.Format("{0}?dlType=viewHIRA&orgId={1}", hiraId, orgId);
            var link = string.Format(ConfigurationManager.AppSettings["HIRA_VIEW_LINK"], viewLink);

            // The same object feeds email, WhatsApp and the reflection read of OrganisationName in
            // both senders, so renaming that property silently turns the push header into
            // "Organisation". A null organisation throws a NullReferenceException here, although
            // the footer lookup above tolerates it.
            var templateArgs = new
            {
                HiraId = hiraUid,
                OrganisationName = organisation.OrganisationName,
                InitiatorName = initiatorName,
                InitiatedOn = initiatedOn,
                Link = link,
                OrganisationFooterEncoded = organisationFooterEncoded
            };

            return new HiraNotificationContext
            {
                OrgId = orgId,
                HiraId = hiraId,
                ModuleId = moduleId,
                Users = users,
                UserIds = validUserIds,
                TemplateArgs = templateArgs,
                Link = link
            };
        }

        /// <summary>
        /// Sends the creation email and a WhatsApp message to each active user, then records
        /// successful emails exactly as the modification path does.
        /// </summary>
        private void ProcessHiraNotifications(HiraNotificationContext context)
        {
            var toSendNotifications = new Dictionary<int, string>();
            foreach (var user in context.Users)
            {
                // A non-blank WhatsApp number wins; otherwise the ordinary mobile number is used.
                var mobileNumberToUse = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                                    ? user.WhatsAppNumber
                                    : user.MobileNumber;
                // Country code "+91" with number "9876543210" gives "919876543210"; a null country
                // code adds nothing, since string concatenation treats null as empty.
                string WhatsAppNumber = (user.CountryCode + mobileNumberToUse).Replace("+", "");

                var response = EmailHelper.SendEmail(
                    ConfigurationManager.AppSettings["HIRA_CREATION_FOR_ALL_SITE_EMAIL_TEMPLATE"],
                    ConfigurationManager.AppSettings["HIRA_CREATION_FOR_ALL_SITE_SUBJECT"],
                    context.TemplateArgs,
                    user.Email,
                    "",
                    null, null, null,
                    organisationEmailFromMappings.GetValueOrDefault((int)context.OrgId));

                // The WhatsApp message goes out whatever the email result was, and its return
                // value is not checked.
                WhatsappHelper.SendWhatsAppMessage(
                 WhatsAppEvents.telmevo_hira_creation_for_all_site.ToString(),
                 context.TemplateArgs,
                 WhatsAppNumber);

                if (response != null && response.isSent && !string.IsNullOrWhiteSpace(response.TemplateContent))
                {
                    toSendNotifications[(int)user.Id] = response.TemplateContent;
                }
            }

            Helpers.AddUserModuleNotificationHelper.AddUserModuleNotification(
                 (int)context.OrgId,
                 (int)context.HiraId,
                 context.UserIds,
                 toSendNotifications,
                 context.ModuleId,
                 UserModuleNotificationType.Email,
                 context.UserIds.FirstOrDefault(),
                 connectionString,
                 context.Link);
        }

        /// <summary>
        /// Emails one investigation-required notice for an incident to the given recipient string;
        /// no in-app record or push is made.
        /// </summary>
        public async Task SendIncidentInvestigationRequiredNotificationAsync(string emailIds, string incidentIdString, string orgIdString)
        {
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            IncidentManagementRepo repoIncidentManagement = new IncidentManagementRepo(_conn);
            // Both ids arrive as strings: a null string converts to 0 and a non-numeric one throws
            // FormatException before any lookup.
            int orgId = Convert.ToInt32(orgIdString);
            int incidentId = Convert.ToInt32(incidentIdString);
            var incidentDetails = await repoIncidentManagement.GetIncidentNotificationDetailsAsync(orgId, incidentId);
            // An unknown incident gives null, and reading it below throws, so nothing is emailed.
            var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            var organisationFooterEncoded = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

            var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
            _objLogger.Info("Executing email notifications for Incident Investigation Required");

            var organisationBanner = organisation?.OrganisationBanner ?? string.Empty;
            // Unlike the footer lookup, this dereference throws if the organisation is not found.
            var organisationName = organisation.OrganisationName;

            // The organisation's portal link template takes orgId as {0} and incidentId as {1}.
            string whereTo = string.Format(PortalLink("INCIDENT_MANAGEMENT_INCIDENT_VIEW_LINK", orgId), orgId, incidentId);

            var templateArgs = new
            {
                IncidentId = incidentDetails.Uid,
                SiteName = incidentDetails.SiteName,
                CategoryName = incidentDetails.CategoryName,
                IncidentDateTime = DateConversionHelper.ConvertDateTimeToLocalString(incidentDetails.IncidentDateTime, timeZone),
                IncidentDescription = string.IsNullOrWhiteSpace(incidentDetails.IncidentDescription)
                ? "NA"
                : incidentDetails.IncidentDescription,
                Link = whereTo,
                OrganisationFooterEncoded = organisationFooterEncoded
            };

         
            // The subject setting takes category as {0}, incident uid as {1} and site name as {2}.
            var subject = string.Format(ConfigurationManager.AppSettings["INCIDENT_INVESTIGATION_REQUIRED_EMAIL_SUBJECT"], incidentDetails.CategoryName, incidentDetails.Uid, incidentDetails.SiteName);
            // The template path is resolved per organisation, and the send result is ignored.
            EmailHelper.SendEmail(
                     GetOrgSpecificTemplatePath(orgId, ConfigurationManager.AppSettings["INCIDENT_INVESTIGATION_REQUIRED_EMAIL_TEMPLATE"]),
                     subject,
                     templateArgs,
                     emailIds,
                     "",
                     null, null, null,
                     organisationEmailFromMappings.GetValueOrDefault(orgId));

        }
        /// <summary>
        /// Looks in the "AuditEmailNotificationSubjects" flag for an entry whose StatusId matches;
        /// with entries [{StatusId 2, Subject "Audit {0} closed"}] and args "A-9", status 2 gives
        /// "Audit A-9 closed" and status 3 gives the formatted default.
        /// </summary>
        public static string GetEmailSubjectByStatusId(OrganisationPreferences preferences, int statusId, string defaultSubject, params object[] formatArgs)
        {
            try
            {
                // A missing or unreadable flag yields null here, which leads straight to the
                // default subject.
                var subjectConfigs = Utils.GetValueFromPageFlags<List<EmailNotificationSubjectConfig>>(preferences, "AuditEmailNotificationSubjects", null);

                if (subjectConfigs != null)
                {
                    var matchedSubject = subjectConfigs.FirstOrDefault(s => s.StatusId == statusId);
                    if (matchedSubject != null && !string.IsNullOrWhiteSpace(matchedSubject.Subject))
                    {
                        return string.Format(matchedSubject.Subject, formatArgs);
                    }
                }

                // Fallback to default subject
                return string.Format(defaultSubject, formatArgs);
            }
            catch
            {
                // Any failure, such as a configured subject with more placeholders than arguments,
                // falls back to the default; if the default itself cannot be formatted, that
                // exception escapes to the caller.
                return string.Format(defaultSubject, formatArgs);
            }
        }

        /// <summary>
        /// Builds "percentage% / obtained Marks" from the checks JSON, or an empty string when the
        /// JSON is blank, malformed or lacks the expected records.
        /// </summary>
        private string FetchOverAllAuditScore(AuditCheckDBO auditChecks)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(auditChecks?.Checks))
                    return string.Empty;

                var parsedToken = JToken.Parse(auditChecks.Checks);
                JArray sections = null;

                // Two shapes are accepted: an object with a "Sections" array, or a bare array of
                // sections. If "Sections" is not an array, the as cast gives null and the result
                // is empty.
                if (parsedToken is JObject obj && obj["Sections"] != null)
                {
                    sections = obj["Sections"] as JArray;
                }
                else if (parsedToken is JArray arr)
                {
                    sections = arr;
                }

                if (sections == null)
                    return string.Empty;

                // Section and check names are matched without regard to case, and only the first
                // match counts.
                var totalMarksSection = sections
                    .FirstOrDefault(s => string.Equals(s["SectionName"]?.ToString(), "Total Marks", StringComparison.OrdinalIgnoreCase));

                if (totalMarksSection == null)
                    return string.Empty;

                var checks = totalMarksSection["Checks"] as JArray;
                if (checks == null)
                    return string.Empty;

                var totalMaxMarksRec = checks.FirstOrDefault(c => string.Equals(c["Check"]?.ToString(), "Total Max.Marks", StringComparison.OrdinalIgnoreCase));
                var totalObtainedMarksRec = checks.FirstOrDefault(c => string.Equals(c["Check"]?.ToString(), "Total Obtained Marks", StringComparison.OrdinalIgnoreCase));
                var totalObtainedMarksPercentageRec = checks.FirstOrDefault(c => string.Equals(c["Check"]?.ToString(), "Total Obtained Marks %", StringComparison.OrdinalIgnoreCase));

                // A missing record or Value reads as 0, but a non-numeric Value makes ToObject
                // throw, which the catch turns into an empty string.
                double totalMaxMarks = totalMaxMarksRec?["Value"]?.ToObject<double>() ?? 0;
                double totalObtainedMarks = totalObtainedMarksRec?["Value"]?.ToObject<double>() ?? 0;
                double totalObtainedMarksPercentage = totalObtainedMarksPercentageRec?["Value"]?.ToObject<double>() ?? 0;

                // Values keep at most two decimals, so 66.666% and 20 marks give "66.67% / 20
                // Marks"; the decimal separator follows the current culture.
                return $"{totalObtainedMarksPercentage:0.##}% / {totalObtainedMarks:0.##} Marks";
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the same "AuditEmailNotificationSubjects" flag, but as a list of key-to-subject
        /// dictionaries, and falls back to the AppSettings entry named by key.
        /// </summary>
        public static string GetEmailSubjectByKey(OrganisationPreferences preferences, string key, params object[] formatArgs)
        {

            try
            {
                // A blank key returns an empty string at once, so neither preferences nor
                // AppSettings are consulted.
                if (string.IsNullOrWhiteSpace(key))
                {
                    return string.Empty;
                }

                // Dictionaries are searched in list order, and the first non-blank subject found
                // for the key wins.
                var subjectConfigs = Utils.GetValueFromPageFlags<List<Dictionary<string, string>>>(
                    preferences, "AuditEmailNotificationSubjects", null);

                if (subjectConfigs != null)
                {
                    foreach (var dict in subjectConfigs)
                    {
                        if (dict != null && dict.TryGetValue(key, out var subject) && !string.IsNullOrWhiteSpace(subject))
                        {
                            // Formatting happens only when arguments are given; otherwise the
                            // subject is returned as is, so literal braces in it are kept.
                            return formatArgs != null && formatArgs.Length > 0 ? string.Format(subject, formatArgs) : subject;
                        }
                    }
                }

                // Fallback to AppSettings
                var appSettingsSubject = ConfigurationManager.AppSettings[key];
                if (!string.IsNullOrWhiteSpace(appSettingsSubject))
                {
                    return formatArgs != null && formatArgs.Length > 0 ? string.Format(appSettingsSubject, formatArgs) : appSettingsSubject;
                }

                return string.Empty;
            }
            catch
            {
                // Any failure in the preference lookup or formatting uses the AppSettings subject
                // instead; a formatting error here is not caught and reaches the caller.
                var appSettingsSubject = ConfigurationManager.AppSettings[key];
                if (!string.IsNullOrWhiteSpace(appSettingsSubject))
                {
                    return formatArgs != null && formatArgs.Length > 0 ? string.Format(appSettingsSubject, formatArgs) : appSettingsSubject;
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Same lookup and fallback as GetEmailSubjectByStatusId, but reading the
        /// "IncidentEmailNotificationSubjects" flag.
        /// </summary>
        public static string GetIncidentEmailSubjectByKey(OrganisationPreferences preferences, int statusId, string defaultSubject, params object[] formatArgs)
        {
            try
            {
                var subjectConfigs = Utils.GetValueFromPageFlags<List<EmailNotificationSubjectConfig>>(
                    preferences, "IncidentEmailNotificationSubjects", null);

                if (subjectConfigs != null)
                {
                    var matchedSubject = subjectConfigs.FirstOrDefault(s => s.StatusId == statusId);
                    if (matchedSubject != null && !string.IsNullOrWhiteSpace(matchedSubject.Subject))
                    {
                        return string.Format(matchedSubject.Subject, formatArgs);
                    }
                }
                return string.Format(defaultSubject, formatArgs);
            }
            catch
            {
                return string.Format(defaultSubject, formatArgs);
            }
        }

        /// <summary>
        /// Same lookup and fallback as GetEmailSubjectByStatusId, but reading the
        /// "InvestigationEmailNotificationSubjects" flag.
        /// </summary>
        public static string GetInvestigationEmailSubjectByKey(OrganisationPreferences preferences, int statusId, string defaultSubject, params object[] formatArgs)
        {
            try
            {
                var subjectConfigs = Utils.GetValueFromPageFlags<List<EmailNotificationSubjectConfig>>(
                    preferences, "InvestigationEmailNotificationSubjects", null);

                if (subjectConfigs != null)
                {
                    var matchedSubject = subjectConfigs.FirstOrDefault(s => s.StatusId == statusId);
                    if (matchedSubject != null && !string.IsNullOrWhiteSpace(matchedSubject.Subject))
                    {
                        return string.Format(matchedSubject.Subject, formatArgs);
                    }
                }
                return string.Format(defaultSubject, formatArgs);
            }
            catch
            {
                return string.Format(defaultSubject, formatArgs);
            }
        }

    }
}

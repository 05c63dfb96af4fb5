/*
 * Sends notifications to the recipients of three kinds of event: a KPI master update (batched
 * email and then device push), a course completion (one WhatsApp message), and a PPE issue
 * (WhatsApp to each recipient). Each public method parses or loads its recipients, narrows them
 * with GetActiveUserIdsForOrganisation, loads user details and organisation data, and builds
 * template arguments. It then hands each message to EmailHelper, WhatsappHelper or AwsHelper. The
 * private helpers fill caller-owned lists of user ids and template content with the emails that
 * were sent, and pick the phone number and display name for each user.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Configuration;
using System.Dynamic;
using IncidentReporter.DAL.Repositories;
using System.Data;
using NLog;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using IncidentReporter.DAL.Models;
using RestSharp;
using System.Linq;
using IncidentReporter.API.Handlers;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        #region Public Methods

        /// <summary>
        /// Emails every active recipient once per distinct address, records those sends, then
        /// pushes to the devices of every active recipient id. Failures for a single user are
        /// logged and skipped, so one bad address does not stop the rest.
        /// </summary>
        public async System.Threading.Tasks.Task SendKpiMasterUpdatedNotificationAsync(string eventName, string recipientIdsJson, int orgId, int kpiMasterId, string kpiMasterUid, string updatedByName, string priority)
        {
            _objLogger.Info(string.Format("[{0:yyyy-MM-dd HH:mm:ss}] Executing KPI Master Updated notifications (email)", DateTime.UtcNow));

            List<int?> userIds;
            // Recipient JSON is read first as nullable ints and, if that throws, again as plain
            // ints. If both reads fail, the exception is not caught here. A JSON null yields an
            // empty list.
            try
            {
                userIds = JsonConvert.DeserializeObject<List<int?>>(recipientIdsJson);
            }
            catch
            {
                var rawIds = JsonConvert.DeserializeObject<List<int>>(recipientIdsJson);
                userIds = rawIds?.Select(x => (int?)x).ToList() ?? new List<int?>();
            }

            if (userIds == null)
            {
                userIds = new List<int?>();
            }

            var usersRepo = new UsersRepo(connectionString);

            userIds = GetActiveUserIdsForOrganisation(userIds, orgId);

            // userIds keeps the active ids from this point on. The push loop at the end uses this
            // list, not the email-deduplicated usersInfo below.
            var usersInfo = usersRepo.GetUserDetailsByIds(userIds);

            // Deduplicate by email, keeping the first occurrence for each unique email
            usersInfo = usersInfo
                .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                .GroupBy(u => u.Email.Trim().ToLowerInvariant())
                .Select(g => g.First())
                .ToList();

            // If loading the organisation fails, the error is logged and organisation stays null.
            // The organisation name then becomes empty and the footer lookup receives null
            // settings.
            OrganisationDBO organisation = null;
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                organisation = await System.Threading.Tasks.Task.Run(() => orgRepo.GetOrgById(orgId)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _objLogger.Error(ex);
            }
            var footer = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

            var emailTemplate = ConfigurationManager.AppSettings["KPI_MASTER_UPDATED_EMAIL_TEMPLATE"];
            var emailSubject = ConfigurationManager.AppSettings["KPI_MASTER_UPDATED_EMAIL_SUBJECT"];

            // The trailing slash is trimmed so joining with "/" gives a single separator. A base
            // ending in "/" and a template "kpi/{0}" with id 12 become base + "/kpi/12". With no
            // view-link template, the link is empty.
            var baseUrl = (PortalLink("TELMEVO_PORTAL_BASE_URL", orgId) ?? "").TrimEnd('/');
            var viewLinkTemplate = ConfigurationManager.AppSettings["KPI_MASTER_VIEW_LINK"];
            var link = string.IsNullOrWhiteSpace(viewLinkTemplate)
                ? string.Empty
                : baseUrl + "/" + string.Format(viewLinkTemplate, kpiMasterId);

            // These collections are thread-safe, but the sends below run one at a time. After the
            // loop they hold the ids that were emailed and each one's rendered template.
            var emailUserIds = new ConcurrentBag<int>();
            var userTemplateContent = new ConcurrentDictionary<int, string>();

            // A missing or zero batch size sends everyone in one batch.
            int batchSize = Convert.ToInt32(ConfigurationManager.AppSettings["KPI_MASTER_UPDATED_BATCH_SIZE"]);
            // Convert.ToInt32 of a missing setting is 0, so everyone goes in one batch. With no
            // users the batch size is 0, but the loop does not run because offset 0 is not less
            // than 0.
            if (batchSize <= 0) batchSize = usersInfo.Count;
            int perEmailStaggerMs = Convert.ToInt32(ConfigurationManager.AppSettings["KPI_MASTER_UPDATED_PER_EMAIL_DELAY_MS"]);
            int interBatchDelayMs = Convert.ToInt32(ConfigurationManager.AppSettings["KPI_MASTER_UPDATED_INTER_BATCH_DELAY_MS"]);

            OrganisationFromConfig fromConfig = null;
            try
            {
                organisationEmailFromMappings.TryGetValue(orgId, out fromConfig);
            }
            catch (Exception ex)
            {
                _objLogger.Error(ex);
            }

            // Slices the recipients into consecutive batches. For example, 7 users with a batch
            // size of 3 give offsets 0, 3 and 6, and batches of 3, 3 and 1.
            for (int offset = 0; offset < usersInfo.Count; offset += batchSize)
            {
                var batch = usersInfo.Skip(offset).Take(batchSize).ToList();

                foreach (var user in batch)
                {
                    // A positive per-email delay runs before every send, including the first one
                    // in each batch.
                    if (perEmailStaggerMs > 0)
                    {
                        _objLogger.Info(string.Format("[DELAY-START] {0} at {1:HH:mm:ss}", user.Email, DateTime.UtcNow));
                        await System.Threading.Tasks.Task.Delay(perEmailStaggerMs).ConfigureAwait(false);
                        _objLogger.Info(string.Format("[DELAY-END] {0} at {1:HH:mm:ss}", user.Email, DateTime.UtcNow));
                    }
                    try
                    {
                        // Falls back to first and last name joined and trimmed when DisplayName is
                        // blank. The result can still be empty.
                        var displayName = !string.IsNullOrWhiteSpace(user.DisplayName)
                            ? user.DisplayName
                            : (user.FirstName + " " + user.LastName).Trim();

                        var orgName = organisation?.OrganisationName ?? string.Empty;

                        var emailArgs = new
                        {
                            UserName = displayName,
                            OrganisationName = orgName,
                            KpiMasterUid = kpiMasterUid,
                            UpdatedByName = updatedByName,
                            Link = link,
                            Footer = footer
                        };

                        _objLogger.Info("Sending KPI Master Updated email to: " + user.Email);
                        var ccEmail = string.Empty;

                        var emailResult = EmailHelper.SendEmail(
                            emailTemplate,
                            emailSubject,
                            emailArgs,
                            user.Email,
                            ccEmail, null, null, null, fromConfig
                        );
                        // A user id and its template content are recorded only when the result
                        // reports isSent. An empty TemplateContent still counts as sent but stores
                        // no content.
                        if (emailResult != null && emailResult.isSent)
                        {
                            emailUserIds.Add(user.Id.Value);
                            if (!string.IsNullOrWhiteSpace(emailResult.TemplateContent))
                            {
                                userTemplateContent[user.Id.Value] = emailResult.TemplateContent;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _objLogger.Error(ex);
                    }
                }

                // The pause between batches happens only for priority "Low" (in any letter case).
                // It also runs after the final batch.
                if (!string.IsNullOrWhiteSpace(priority)
                    && priority.Equals("Low", StringComparison.OrdinalIgnoreCase))
                {
                    await System.Threading.Tasks.Task.Delay(interBatchDelayMs).ConfigureAwait(false);
                }
            }

            // The notification record is written only when at least one email was sent. The
            // concurrent dictionary is copied into a plain Dictionary for the helper.
            if (!emailUserIds.IsEmpty)
            {
                var alratecRepo = new TaltetorRepo(connectionString);
                int moduleId = alratecRepo.GetMimetoModuleIdByModuleName("KPI");

                AddUserModuleNotificationHelper.AddUserModuleNotification(orgId, kpiMasterId,
                    emailUserIds.ToList(),
                    new Dictionary<int, string>(userTemplateContent),
                    moduleId,
                    UserModuleNotificationType.Email,
                    emailUserIds.FirstOrDefault(),
                    connectionString,
                    link);
            }

            // One notification object and one set of push properties are built once and reused for
            // every device of every user.
            NotificationDBO objNotification = new NotificationDBO();
            var pushTemplateSubject = ConfigurationManager.AppSettings["KPI_MASTER_UPDATED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var pushTemplateBody = ConfigurationManager.AppSettings["KPI_MASTER_UPDATED_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var deviceRepo = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", null, nameof(SendKpiMasterUpdatedNotificationAsync));
            // The push body template takes the KPI master UID as its {0} argument.
            pushTemplateBody = string.Format(pushTemplateBody, kpiMasterUid);
            objNotification.Description = pushTemplateBody;
            objNotification.LinkUrl = link;
            var pushNotificationProperties = new PushNotificationProperties();
            pushNotificationProperties.NotificationType = NotificationType.KPI_MASTER_NOTIFICATION;
            pushNotificationProperties.OrganisationId = orgId;
            pushNotificationProperties.KpiMasterId = kpiMasterId;
            pushNotificationProperties.TitleOverride = pushTemplateSubject;
            // Each active id is looked up for its targeted devices for this event, and the push is
            // sent per device. The result is only logged, and null entries in the device list are
            // logged and skipped.
            foreach (var userId in userIds)
            {
                int assignToUserId = userId.Value;
                var userToDevices = GetTargetedUserDevices(eventName, orgId, assignToUserId);
                foreach (var userDevice in userToDevices)
                {
                    LogInfo("# Checking for device existence #", null, nameof(SendKpiMasterUpdatedNotificationAsync));
                    if (userDevice != null)
                    {
                        LogInfo("# User device exists #", null, nameof(SendKpiMasterUpdatedNotificationAsync));
                        _objLogger.Debug("Sending KPI Master Updated Notification for KPI Master Id:" + kpiMasterId);
                        if (!AwsHelper.SendAppNotification(userDevice, objNotification, organisation?.OrganisationName ?? string.Empty, connectionString, pushNotificationProperties))
                        {
                            LogInfo("# Push notification did not send #", null, nameof(SendKpiMasterUpdatedNotificationAsync));
                        }
                        else
                        {
                            LogInfo("# Push notification sent #", null, nameof(SendKpiMasterUpdatedNotificationAsync));
                        }
                    }
                    else
                    {
                        LogInfo("# No device exists #", null, nameof(SendKpiMasterUpdatedNotificationAsync));
                    }
                }
            }
        }

        // Call this at key points to see if queuing is happening
        private void LogThreadPool(string label = "")
        {
            // Logs free and maximum worker thread counts. Their difference is the number of pool
            // threads busy at that point.
            ThreadPool.GetAvailableThreads(out int workerAvailable, out int ioAvailable);
            ThreadPool.GetMaxThreads(out int workerMax, out int ioMax);
            _objLogger.Info($"[THREAD-POOL] {label} | Free: {workerAvailable} / Total: {workerMax} worker threads");
        }

        /// <summary>
        /// Sends one WhatsApp message to the participant. Without a QR path it is a templated
        /// message. With a QR path it is a custom-bodied message whose header carries the QR file.
        /// </summary>
        public void SendNotificationForCourseCompletion(
        long organisationId,
        long participantId,
        string siteName,
        string organisationName,
        string completionDate,
        string qrCodeRelativePath = null)
        {
            var userRepo = new UsersRepo(_conn);
            var userDetail = userRepo.GetUserById((int)participantId);
            // An unknown participant or a missing phone number ends the method after a warning,
            // without sending anything.
            if (userDetail == null)
            {
                _objLogger.Warn("No user found for ParticipantId: {ParticipantId}", participantId);
                return;
            }

            var orgRepo = new OrganisationRepo(_conn);
            var organisationAdditionalSettings = orgRepo.GetAdditionalSettingsByOrgId((int)organisationId);
            var footer = GetValueFromAdditionalSettings(organisationAdditionalSettings, "emailFooter");
            var userFullName = !string.IsNullOrWhiteSpace(userDetail.DisplayName)
                ? userDetail.DisplayName
                : (userDetail.FirstName + " " + userDetail.LastName).Trim();

            // Builds the number as country code plus the WhatsApp number (or the mobile number
            // when the WhatsApp one is blank), with every "+" removed. For example, "+44" and
            // "7700" give "447700". The blank check below only fails when all these parts are
            // blank.
            string mobileNumber = ((userDetail.CountryCode ?? string.Empty)
                + (!string.IsNullOrWhiteSpace(userDetail.WhatsAppNumber)
                    ? userDetail.WhatsAppNumber
                    : userDetail.MobileNumber))
                .Replace("+", string.Empty)
                .Trim();
            if (string.IsNullOrWhiteSpace(mobileNumber))
            {
                _objLogger.Warn("No valid mobile number for user: {UserId}", userDetail.Id);
                return;
            }

            // Training with a check-in QR code: the QR file is sent as the message header,
            // as an image for .png files and as a document otherwise.
            if (!string.IsNullOrWhiteSpace(qrCodeRelativePath))
            {
                var mediaBaseUrl = AppConfig.Get("MEDIA_SERVER_URL_S3_bucket");

                // Backslashes in the stored relative path become forward slashes so the path joins
                // onto the media base URL.
                var qrCodeUrl = mediaBaseUrl + "/" + qrCodeRelativePath.Replace("\\", "/");

                // The extension check ignores case, so ".PNG" is also sent as an image using the
                // v3 template. Any other extension is sent as a PDF document using v2.
                bool isImage = string.Equals(System.IO.Path.GetExtension(qrCodeRelativePath),
                    ".png", StringComparison.OrdinalIgnoreCase);

                var templateName = isImage
                    ? IncidentReporter.NotificationSender.Models.WhatsAppEvents.telmevo_pwa_training_register_completion_v3.ToString()
                    : IncidentReporter.NotificationSender.Models.WhatsAppEvents.telmevo_pwa_training_register_completion_v2.ToString();

                _objLogger.Debug("Sending WhatsApp gate check-in QR PDF for course completion to user: {UserId}", userDetail.Id);

                var whatsappBody = new WhatsappBodyDBO
                {
                    TemplateName = templateName,
                    MobileNumber = mobileNumber
                };
                whatsappBody.components.Add(isImage
                    ? whatsappBody.GetFileHeaderComponent("image", "VisitorGatePass.png", qrCodeUrl)
                    : whatsappBody.GetFileHeaderComponent("document", "VisitorGateCheckInQrCode.pdf", qrCodeUrl));
                // The body parameters are positional: the user's name first, then the site name.
                whatsappBody.components.Add(whatsappBody.GetBodyComponentWithTextParams(new List<string> { userFullName, siteName }));

                WhatsappHelper.SendWhatsAppWithCustomBody(whatsappBody);
            }
            else
            {
                // Public training without QR code
                var notificationProperties = new
                {
                    UserName = userFullName,
                    OrganisationName = organisationName,
                    SiteName = siteName,
                    CompletionDate = completionDate,
                    Footer = footer
                };

                _objLogger.Debug("Sending WhatsApp for course completion to user: {UserId}", userDetail.Id);
                WhatsappHelper.SendWhatsAppMessage(
                    WhatsAppEvents.telmevo_pwa_training_register_completion_v2.ToString(),
                    notificationProperties,
                    mobileNumber);
            }
        }

        /// <summary>
        /// Emails one inspection assignee when the user has an address. On a confirmed send it
        /// appends the user id to the caller's list and stores the rendered template under that id,
        /// replacing any earlier entry.
        /// </summary>
        private void SendEmailIfPossible(
            UserDBO user,
            object emailArgs,
            string inspectionUID,
            long organisationId,
            List<int> emailUserIds,
            Dictionary<int, string> userTemplateContent)
        {
            if (string.IsNullOrWhiteSpace(user.Email))
                return;

            _objLogger.Info("Sending Inspection Assignee creation email to user: " + user.Email);
            var emailTemplate = ConfigurationManager.AppSettings["INSPECTION_ASSIGNEES_EMAIL_TEMPLATE"];
            // The subject setting must contain the {0} placeholder, which receives the inspection
            // UID.
            var emailSubject = String.Format(ConfigurationManager.AppSettings["INSPECTION_ASSIGNEES_EMAIL_SUBJECT"], inspectionUID);

            var emailResult = EmailHelper.SendEmail(
                emailTemplate,
                emailSubject,
                emailArgs,
                user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)organisationId)
            );

            if (emailResult != null && emailResult.isSent)
            {
                emailUserIds.Add(user.Id.Value);

                if (!string.IsNullOrWhiteSpace(emailResult.TemplateContent))
                {
                    userTemplateContent[user.Id.Value] = emailResult.TemplateContent;
                }
            }
        }

        /// <summary>
        /// Sends the assignee WhatsApp template to the user's WhatsApp number, or to the mobile
        /// number when that is blank. Each is prefixed by the country code, with "+" removed.
        /// </summary>
        private void SendWhatsappIfPossible(UserDBO user, object messageArgs)
        {
            // Concatenating a null country code adds nothing, so only the number itself remains.
            // When everything is blank the result is empty and the method returns.
            string mobileNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                ? ((user.CountryCode + user.WhatsAppNumber).Replace("+", ""))
                : ((user.CountryCode + user.MobileNumber).Replace("+", ""));

            if (string.IsNullOrWhiteSpace(mobileNumber))
                return;

            _objLogger.Debug("Sending Inspection Assignee WhatsApp notification to user:" + user.Id);

            WhatsappHelper.SendWhatsAppMessage(
                WhatsAppEvents.telmevo_inspection_assignees_template_v1.ToString(),
                messageArgs,
                mobileNumber);
        }

        /// <summary>
        /// Picks DisplayName, then the trimmed first and last name, then "User". For example,
        /// FirstName null and LastName "Lee" give " Lee", which trims to "Lee".
        /// </summary>
        private static string GetDisplayName(UserDBO user)
        {
            if (!string.IsNullOrWhiteSpace(user.DisplayName))
                return user.DisplayName;

            string name = (user.FirstName + " " + user.LastName).Trim();
            if (!string.IsNullOrWhiteSpace(name))
                return name;

            return "User";
        }

        #endregion PPE Issue Notifications

        /// <summary>
        /// Loads active recipients, the organisation, and the PPE issue details, then builds
        /// per-user message arguments and attempts a WhatsApp message to each. Any exception is
        /// logged and ends the whole run.
        /// </summary>
        public async Task SendNotificationForPpe(int ppeIssueId, string recipientIds, string statusName, string changedBy, string issuedTo, int orgId, string eventType)
        {
            try
            {
                var userRepo = new UsersRepo(connectionString);

                var userIdList = JsonConvert.DeserializeObject<List<int?>>(recipientIds);
                userIdList = GetActiveUserIdsForOrganisation(userIdList, orgId);

                var users = userRepo.GetUserDetailsByIds(userIdList);

                var organisation = await _organisationRepo.GetOrgById(orgId);

                // The PPE view-link setting is formatted with the organisation id as {0} and the
                // issue id as {1}.
                var ppeViewLink = string.Format(PortalLink("PPE_VIEW_LINK", orgId), orgId, ppeIssueId);

                var ppeRepo = new PPERepo(connectionString);
                var ppeDetails = await ppeRepo.GetPpeIssueDetailsById(orgId, ppeIssueId);

                // Without issue details nothing is sent, even when recipients exist.
                if (ppeDetails == null)
                {
                    _objLogger.Error(string.Format("PPE details not found for PPEIssueId: {0}", ppeIssueId));
                    return;
                }

                // The time stamp is UTC in a 12-hour format with an AM/PM marker.
                var dateTimeNow = DateTime.UtcNow.ToString("dd-MMM-yyyy hh:mm:ss tt");

                // Only BuildMessageArgs uses these arguments, together with the user's display
                // name, the issue details and the event type.
                var emailArgs = new
                {
                    OrganisationName = organisation.OrganisationName,
                    ChangedBy = changedBy,
                    IssuedTo = issuedTo,
                    ChangedOn = dateTimeNow,
                    PpeViewLink = ppeViewLink
                };

                foreach (var user in users)
                {
                    // WhatsApp
                    object messageArgs = BuildMessageArgs(
                     GetDisplayName(user),
                    ppeDetails,
                    emailArgs,
                     eventType
                  );
                    // Each user gets a WhatsApp attempt only; this loop sends no email.
                    SendPpeWhatsappIfPossible(user, messageArgs, eventType);
                }
            }
            catch (Exception ex)
            {
                _objLogger.Error(ex);
            }
        }
    }
}

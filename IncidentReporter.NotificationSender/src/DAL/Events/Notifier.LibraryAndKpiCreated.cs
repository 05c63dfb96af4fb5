/*
 * Sends email and push notifications to a list of recipients, either when a library document is
 * updated or when a KPI master is created. Each method reads recipient ids from JSON and narrows
 * them to active users of the organisation. It then emails each distinct address in batches, with
 * optional delays, and records the successful sends against the module. Finally it pushes an app
 * notification to every targeted device of each active recipient. The two methods follow the same
 * order of steps and differ only in their configuration keys, link format and payload fields.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using static IncidentReporter.NotificationSender.Helpers.AddUserModuleNotificationHelper;
using static IncidentReporter.NotificationSender.Helpers.AwsHelper;
using PelrivoHelper = IncidentReporter.NotificationSender.Helpers.PelrivoHelper;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        #region Library Notifications

        /// <summary>
        /// Emails and pushes a notice about an updated library document. A failure for one
        /// recipient is logged and skipped, but bad input (recipient JSON or a non-numeric
        /// documentId) throws before any message is sent.
        /// </summary>
        public async Task SendLibraryDocumentUpdatedNotificationAsync(string eventName, string recipientIdsJson, long orgId,
           string documentId, string documentName, string updatedByName, string priority)
        {
            _objLogger.Info($"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] Executing Library Document Updated notifications (email)");

            List<int?> userIds;

            // Reads the ids as nullable ints first and falls back to plain ints if that throws. A
            // JSON literal null yields a null list, which is replaced by an empty one below.
            try
            {
                userIds = JsonConvert.DeserializeObject<List<int?>>(recipientIdsJson);
            }
            catch
            {
                var list = JsonConvert.DeserializeObject<List<int>>(recipientIdsJson);
                userIds = list?.Select(x => (int?)x).ToList() ?? new List<int?>();
            }

            if (userIds == null)
            {
                userIds = new List<int?>();
            }

            // Convert.ToInt32 turns a null documentId into 0 and throws on non-numeric text. The
            // parsed id is used in the link, the module record and the push payload.
            int docIdInt = Convert.ToInt32(documentId);
            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);

            int mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Library");

            var usersRepo = new UsersRepo(connectionString);

            // The push loop further down also uses this filtered list, so push targets are the
            // active users rather than everyone named in the JSON.
            userIds = GetActiveUserIdsForOrganisation(userIds, (int)orgId);
            var usersInfo = usersRepo.GetUserDetailsByIds(userIds);
            usersInfo = usersInfo
                .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                .GroupBy(u => u.Email.Trim().ToLowerInvariant())
                .Select(g => g.First())
                .ToList();

            OrganisationDBO organisation = null;
            // If the organisation lookup fails, the error is logged and organisation stays null.
            // The organisation name then becomes empty, and the footer is looked up in null
            // settings.
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);

                organisation = await Task.Run(() => organisationRepo.GetOrgById((int)orgId)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _objLogger.Error(ex);
            }

            string additionalSettings = organisation?.AdditionalSettings;
            string footer = GetValueFromAdditionalSettings(additionalSettings, "emailFooter");

            string emailTemplate = ConfigurationManager.AppSettings["LIBRARY_DOCUMENT_UPDATED_EMAIL_TEMPLATE"];
            string emailSubject = ConfigurationManager.AppSettings["LIBRARY_DOCUMENT_UPDATED_EMAIL_SUBJECT"];

            string baseUrl = (ConfigurationManager.AppSettings["TELMEVO_API_BASE_URL"] ?? "").TrimEnd('/');
            string linkTemplate = ConfigurationManager.AppSettings["LIBRARY_DOCUMENT_VIEW_LINK"];
            // The trailing '/' is stripped from the base before a single '/' is added, so a base
            // of "B/" with a template of "lib/{0}/{1}", org 7 and document 42 gives "B/lib/7/42".
            // Without a template the link is empty.
            string link = string.IsNullOrWhiteSpace(linkTemplate)
                ? string.Empty
                : baseUrl + "/" + string.Format(linkTemplate, orgId, docIdInt);

            // Collects the ids of users whose email reported as sent, plus the rendered content
            // per user, for the module record written after the loop.
            var emailUserIds = new ConcurrentBag<int>();
            var userTemplateContent = new ConcurrentDictionary<int, string>();

            // A missing setting converts to 0. A size of 0 or less means one batch holding every
            // user, and with no users the loop below never runs.
            int batchSize = Convert.ToInt32(ConfigurationManager.AppSettings["LIBRARY_DOCUMENT_BATCH_SIZE"]);
            if (batchSize <= 0) batchSize = usersInfo.Count;
            // The per-email delay applies only when positive. The inter-batch delay is used only
            // for Low priority.
            int perEmailStaggerMs = Convert.ToInt32(ConfigurationManager.AppSettings["LIBRARY_DOCUMENT_PER_EMAIL_DELAY_MS"]);
            int interBatchDelayMs = Convert.ToInt32(ConfigurationManager.AppSettings["LIBRARY_DOCUMENT_INTER_BATCH_DELAY_MS"]);

            OrganisationFromConfig fromConfig = null;
            try
            {
                // Looks up an organisation-specific sender configuration. If there is no entry,
                // fromConfig stays null and is passed through as null.
                organisationEmailFromMappings.TryGetValue((int)orgId, out fromConfig);
            }
            catch (Exception ex)
            {
                _objLogger.Error(ex);
            }

            // Walks the list in windows of batchSize. With 25 users and a batch size of 10, the
            // windows start at 0, 10 and 20, the last holding 5 users.
            for (int i = 0; i < usersInfo.Count; i += batchSize)
            {
                LogThreadPool($"Before processing batch");

                List<UserDBO> batch = usersInfo.Skip(i).Take(batchSize).ToList();

                foreach (var user in batch)
                {
                    LogThreadPool($"Before sending email to {user.Email}");

                    // The delay runs before each send, including the first, so the first email
                    // waits perEmailStaggerMs too.
                    if (perEmailStaggerMs > 0)
                    {
                        _objLogger.Info($"[DELAY-START] {user.Email} at {DateTime.UtcNow:HH:mm:ss}");

                        await Task.Delay(perEmailStaggerMs).ConfigureAwait(false);

                        _objLogger.Info($"[DELAY-END] {user.Email} at {DateTime.UtcNow:HH:mm:ss}");
                    }

                    try
                    {
                        string recipientName = "User";
                        // The display name wins; otherwise the first and last names are joined and
                        // trimmed; otherwise the greeting falls back to "User".
                        if (!string.IsNullOrWhiteSpace(user.DisplayName)) recipientName = user.DisplayName;
                        else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName)) recipientName = $"{user.FirstName} {user.LastName}".Trim();

                        var parms = new
                        {
                            To = recipientName,
                            DocumentName = documentName,
                            UpdatedBy = updatedByName,
                            OrganisationName = organisation?.OrganisationName ?? string.Empty,
                            Link = link,
                            Footer = footer
                        };

                        _objLogger.Info("Sending Library Document Updated email to: " + user.Email);

                        var customReceiver = string.Empty;

                        // The anonymous object supplies the template fields. The empty
                        // customReceiver and the three nulls are passed unchanged to the helper.
                        var resp = IncidentReporter.NotificationSender.EmailHelper.SendEmail(emailTemplate, emailSubject, parms, user.Email, customReceiver, null, null, null, fromConfig);

                        // Only a non-null response with isSent counts as delivered. Content is
                        // stored only when it is not blank, so some sent ids may lack an entry.
                        if (resp != null && resp.isSent)
                        {
                            emailUserIds.Add(user.Id.Value);
                            if (!string.IsNullOrWhiteSpace(resp.TemplateContent))
                            {
                                userTemplateContent[user.Id.Value] = resp.TemplateContent;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _objLogger.Error(ex);
                    }
                }

                // The pause also runs after the final batch, and it applies only when priority
                // equals "Low", ignoring case.
                if (!string.IsNullOrWhiteSpace(priority) && priority.Equals("Low", StringComparison.OrdinalIgnoreCase))
                {
                    await Task.Delay(interBatchDelayMs).ConfigureAwait(false);
                }
            }

            LogThreadPool($"After completing all emails");

            if (!emailUserIds.IsEmpty)
            {
                // Written only when at least one email succeeded. The concurrent dictionary is
                // copied into a plain Dictionary for the call.
                AddUserModuleNotification(Convert.ToInt32(orgId), docIdInt, emailUserIds.ToList(), new Dictionary<int, string>(userTemplateContent),
                    mimetoModuleId, UserModuleNotificationType.Email, emailUserIds.FirstOrDefault(), connectionString, link);
            }

            #region Sending push notification for library document updated

            var notificationDbo = new NotificationDBO();
            string pushTemplateSubject = ConfigurationManager.AppSettings["LIBRARY_DOCUMENT_UPDATED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string pushTemplateBody = ConfigurationManager.AppSettings["LIBRARY_DOCUMENT_UPDATED_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);

            PelrivoHelper.LogInfo($"# Preparing notification body #");
            // The push body template takes the document name as placeholder {0}. The same
            // NotificationDBO instance is reused for every device.
            pushTemplateBody = string.Format(pushTemplateBody, documentName);
            notificationDbo.Description = pushTemplateBody;
            notificationDbo.LinkUrl = link;

            /// <summary>
            /// Notification category defined, so that device can take corresponding action 
            /// </summary>
            var additionalData = new PushNotificationProperties()
            {
                NotificationType = NotificationType.LIBRARY_NOTIFICATION,
                DocumentId = docIdInt,
                OrganisationId = (int)orgId,
                TitleOverride = pushTemplateSubject
            };

            // Each recipient's devices are chosen by GetTargetedUserDevices from the event name,
            // organisation and user. Every device returned is sent the same payload and
            // organisation name.
            foreach (var userId in userIds)
            {
                int uid = userId.Value;

                var userDevice = GetTargetedUserDevices(eventName, (int)orgId, uid);

                foreach (UserDeviceDBO item in userDevice)
                {
                    PelrivoHelper.LogInfo($"# Checking for device existence #");
                    // Null entries in the device list are logged and skipped rather than sent.
                    if (item != null)
                    {
                        PelrivoHelper.LogInfo($"# User device exists #");

                        _objLogger.Debug($"Sending Library Document Update Notification for Document Id:" + documentId);

                        // SendAppNotification reports failure by returning false. It is only
                        // logged, and the loop goes on to the next device.
                        if (!SendAppNotification(item, notificationDbo, organisation?.OrganisationName ?? string.Empty, connectionString,
                         notificationProperties: additionalData))
                        {
                            PelrivoHelper.LogInfo($"# Push notification did not send #");
                        }
                        else
                        {
                            PelrivoHelper.LogInfo($"# Push notification sent #");
                        }
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"# No device exists #");
                    }
                }
            }

            #endregion

        }

        #endregion

        #region KPI Notifications

        /// <summary>
        /// Same flow as the library method, but the link comes from the portal base and the email
        /// and push messages name the KPI master by kpiMasterUid.
        /// </summary>
        public async Task SendKpiMasterCreatedNotificationAsync(string eventName, string recipientIdsJson, int orgId,
            int kpiMasterId, string kpiMasterUid, string createdByName, string priority)
        {
            _objLogger.Info($"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] Executing KPI Master Created notifications (email)");

            List<int?> userIds;

            // Nullable-int parse with a fallback to plain ints; a null result becomes an empty
            // list just below.
            try
            {
                userIds = JsonConvert.DeserializeObject<List<int?>>(recipientIdsJson);
            }
            catch
            {
                var list = JsonConvert.DeserializeObject<List<int>>(recipientIdsJson);
                userIds = list?.Select(x => (int?)x).ToList() ?? new List<int?>();
            }

            if (userIds == null)
            {
                userIds = new List<int?>();
            }

            var usersRepo = new UsersRepo(connectionString);


            // Active-user filtering happens before the email lookup, and this filtered list is
            // also the set of push recipients.
            userIds = GetActiveUserIdsForOrganisation(userIds, orgId);
            var usersInfo = usersRepo.GetUserDetailsByIds(userIds);
            // One email per distinct trimmed, lower-cased address; users without an address are
            // dropped from email only.
            usersInfo = usersInfo
                .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                .GroupBy(u => u.Email.Trim().ToLowerInvariant())
                .Select(g => g.First())
                .ToList();

            // A failed organisation lookup leaves null, which yields an empty organisation name in
            // both the email and the push message.
            OrganisationDBO organisation = null;
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);

                organisation = await Task.Run(() => organisationRepo.GetOrgById(orgId)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _objLogger.Error(ex);
            }

            string additionalSettings = organisation?.AdditionalSettings;
            string footer = GetValueFromAdditionalSettings(additionalSettings, "emailFooter");

            string emailTemplate = ConfigurationManager.AppSettings["KPI_MASTER_CREATED_EMAIL_TEMPLATE"];
            string emailSubject = ConfigurationManager.AppSettings["KPI_MASTER_CREATED_EMAIL_SUBJECT"];
            // PortalLink resolves the base for this organisation. A null result becomes empty, so
            // the link then starts with "/".
            string baseUrl = (PortalLink("TELMEVO_PORTAL_BASE_URL", orgId) ?? "").TrimEnd('/');
            string linkTemplate = ConfigurationManager.AppSettings["KPI_MASTER_VIEW_LINK"];
            string link = string.IsNullOrWhiteSpace(linkTemplate)
                ? string.Empty
                : baseUrl + "/" + string.Format(linkTemplate, kpiMasterId);

            var emailUserIds = new ConcurrentBag<int>();
            var userTemplateContent = new ConcurrentDictionary<int, string>();
            int batchSize = Convert.ToInt32(ConfigurationManager.AppSettings["KPI_MASTER_CREATED_BATCH_SIZE"]);
            // A batch size of zero or less, including a missing setting, sends everything in one
            // batch.
            if (batchSize <= 0) batchSize = usersInfo.Count;

            int perEmailStaggerMs = Convert.ToInt32(ConfigurationManager.AppSettings["KPI_MASTER_CREATED_PER_EMAIL_DELAY_MS"]);

            int interBatchDelayMs = Convert.ToInt32(ConfigurationManager.AppSettings["KPI_MASTER_CREATED_INTER_BATCH_DELAY_MS"]);

            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);

            // Looked up before the loop so the module id is ready when successful sends are
            // recorded.
            int mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("KPI");

            OrganisationFromConfig fromConfig = null;
            try
            {
                organisationEmailFromMappings.TryGetValue(orgId, out fromConfig);
            }
            catch (Exception ex)
            {
                _objLogger.Error(ex);
            }

            // Same batching as above, without the thread-pool logging.
            for (int i = 0; i < usersInfo.Count; i += batchSize)
            {

                List<UserDBO> batch = usersInfo.Skip(i).Take(batchSize).ToList();

                foreach (var user in batch)
                {
                    if (perEmailStaggerMs > 0)
                    {
                        _objLogger.Info($"[DELAY-START] {user.Email} at {DateTime.UtcNow:HH:mm:ss}");

                        await Task.Delay(perEmailStaggerMs).ConfigureAwait(false);

                        _objLogger.Info($"[DELAY-END] {user.Email} at {DateTime.UtcNow:HH:mm:ss}");
                    }

                    try
                    {
                        string recipientName = "User";
                        if (!string.IsNullOrWhiteSpace(user.DisplayName)) recipientName = user.DisplayName;
                        else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName)) recipientName = (user.FirstName + " " + user.LastName).Trim();

                        var parms = new
                        {
                            To = recipientName,
                            OrganisationName = organisation?.OrganisationName ?? string.Empty,
                            KpiMasterName = kpiMasterUid,
                            CreatedBy = createdByName,
                            Link = link,
                            Footer = footer
                        };

                        _objLogger.Info("Sending KPI Master Created email to: " + user.Email);

                        var customReceiver = string.Empty;

                        var resp = IncidentReporter.NotificationSender.EmailHelper.SendEmail(emailTemplate, emailSubject, parms, user.Email, customReceiver, null, null, null, fromConfig);

                        // Only confirmed sends add the user id; a blank TemplateContent is not
                        // stored.
                        if (resp != null && resp.isSent)
                        {
                            emailUserIds.Add(user.Id.Value);
                            if (!string.IsNullOrWhiteSpace(resp.TemplateContent))
                            {
                                userTemplateContent[user.Id.Value] = resp.TemplateContent;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _objLogger.Error(ex);
                    }
                }

                // Low priority only: the pause follows each batch, including the last.
                if (!string.IsNullOrWhiteSpace(priority) && priority.Equals("Low", StringComparison.OrdinalIgnoreCase))
                {
                    await Task.Delay(interBatchDelayMs).ConfigureAwait(false);
                }
            }

            if (!emailUserIds.IsEmpty)
            {
                // Skipped when no email succeeded, so no module record is written for zero
                // deliveries.
                AddUserModuleNotification(orgId, kpiMasterId, emailUserIds.ToList(), new Dictionary<int, string>(userTemplateContent),
                    mimetoModuleId, UserModuleNotificationType.Email, emailUserIds.FirstOrDefault(), connectionString, link);
            }

            #region Sending push notification for KPI master created

            var notificationDbo = new NotificationDBO();
            string pushTemplateSubject = ConfigurationManager.AppSettings["KPI_MASTER_CREATED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string pushTemplateBody = ConfigurationManager.AppSettings["KPI_MASTER_CREATED_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);

            PelrivoHelper.LogInfo($"# Preparing notification body #");
            // kpiMasterUid fills {0} in the push body, and the link and subject travel in the same
            // payload for every device.
            pushTemplateBody = string.Format(pushTemplateBody, kpiMasterUid);
            notificationDbo.Description = pushTemplateBody;
            notificationDbo.LinkUrl = link;

            /// <summary>
            /// Notification category defined, so that device can take corresponding action 
            /// </summary>
            var additionalData = new PushNotificationProperties()
            {
                NotificationType = NotificationType.KPI_MASTER_NOTIFICATION,
                OrganisationId = orgId,
                KpiMasterId = kpiMasterId,
                TitleOverride = pushTemplateSubject
            };

            // Iterates over the active ids, not the email-filtered users, so recipients without an
            // email can still get a push.
            foreach (var userId in userIds)
            {
                int uid = userId.Value;

                var userDevice = GetTargetedUserDevices(eventName, orgId, uid);

                foreach (UserDeviceDBO item in userDevice)
                {
                    PelrivoHelper.LogInfo($"# Checking for device existence #");
                    if (item != null)
                    {
                        PelrivoHelper.LogInfo($"# User device exists #");

                        _objLogger.Debug($"Sending KPI Master Created Notification for KPI Master Id:" + kpiMasterId.ToString());

                        // A false result is logged, and the remaining devices are still attempted.
                        if (!SendAppNotification(item, notificationDbo, organisation?.OrganisationName ?? string.Empty, connectionString,
                         notificationProperties: additionalData))
                        {
                            PelrivoHelper.LogInfo($"# Push notification did not send #");
                        }
                        else
                        {
                            PelrivoHelper.LogInfo($"# Push notification sent #");
                        }
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"# No device exists #");
                    }
                }
            }

            #endregion

        }
        #endregion
    }
}

/*
 * Records one in-app notification for an entity and gives each listed user a row for it, but only
 * when the organisation's page flags switch user module notifications on.
 * AddUserModuleNotification reads the organisation's preferences and the module id stored under
 * the name Notifications. It returns without writing anything unless the matching flag parses to
 * true. It then reuses the module notification already stored for the same organisation, entity,
 * module and type, or inserts a new one, and bulk-inserts the per-user rows that point at it. Any
 * exception is logged and rethrown.
 */
using Newtonsoft.Json;

namespace IncidentReporter.NotificationSender.Helpers
{
    using System.Collections.Generic;
    using System.Linq;
    using System;
    using IncidentReporter.DAL.Models;
    using IncidentReporter.DAL.Repositories;

    public class AddUserModuleNotificationHelper : PelrivoHelper
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Named logger, used only by the catch block below; SubDomainCache asks for the same name,
        /// so both write to one exception log.
        /// </summary>
        private static readonly NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        public static void AddUserModuleNotification(
            int orgId,
            int entityId,
            List<int> userIds,
            Dictionary<int, string> userTemplateContent,
            int mimetoModuleId,
            UserModuleNotificationType notificationType,
            int createdById,
            string conn,
            string viewLink
        )
        {
            try
            {
                // Starts false, so a missing preferences row, a missing flag entry or key, or a
                // value that is not a boolean all suppress the notification.
                var allowed = false;
                var pageFlags = new OrganisationRepo(conn).GetOrganisationPreferencesByOrgId(orgId)?.PageFlags;
                // PageFlags is a JSON array of objects, each of which may carry an mimetoModuleId. A
                // missing row or empty value gives no flags; an invalid value throws here and is
                // rethrown below.
                var flags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(pageFlags ?? "") ?? new List<Dictionary<string, object>>();
                // The gate is keyed by the module id registered for Notifications, not by the
                // caller's mimetoModuleId, so one flag entry governs every module that calls this.
                int notificationMimetoModuleId = new TaltetorRepo(conn).GetMimetoModuleIdByModuleName("Notifications");
                // Newtonsoft reads JSON integers into object as 64-bit values, which
                // Convert.ToInt32 accepts, as it does numeric strings: 7 and "7" both match a
                // module id of 7. Only the first matching entry is consulted.
                var notificationPreference = flags.FirstOrDefault(
                    p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == notificationMimetoModuleId
                );
                if (
                    notificationPreference is not null &&
                    notificationPreference.ContainsKey("EnableUserModuleNotification")
                )
                {
                    // A JSON true arrives as a boolean whose ToString is "True", which
                    // bool.TryParse accepts regardless of case. A JSON null gives null here and
                    // fails the parse, leaving allowed false.
                    if (
                        bool.TryParse(
                        notificationPreference["EnableUserModuleNotification"]?.ToString(),
                        out bool parsedResult
                        )
                    )
                    {
                        allowed = parsedResult;
                    }
                }
                if(!allowed)
                {
                    return;
                }

                var repo = new NotificationsRepo(conn);
                
                // A positive result means a parent record already exists for this organisation,
                // entity, module and type.
                var existingNotificationId = repo.GetModuleNotificationByOrgIdEntityIdMimetoModuleIdAndNotificationType(
                    orgId,
                    entityId,
                    mimetoModuleId,
                    notificationType
                );

                var moduleNotification = new ModuleNotificationDBO
                {
                    OrganisationId = orgId,
                    EntityId = entityId,
                    MimetoModuleId = mimetoModuleId,
                    NotificationType = notificationType,
                    ViewLink = viewLink,
                    CreatedBy = createdById,
                    ModifiedBy = createdById,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };

                // When a record exists, only its id is taken; the newly built record is not saved,
                // so its ViewLink and timestamps are not written. Otherwise the id returned by the
                // insert is used.
                moduleNotification.Id = existingNotificationId > 0
                    ? existingNotificationId
                    : repo.InsertModuleNotification(moduleNotification);

                // The parent record is already resolved at this point, so an empty or null userIds
                // still leaves a module notification stored, just with no user rows.
                if (moduleNotification.Id <= 0 || userIds == null || userIds.Count == 0) return;

                var userNotifications = new List<UserModuleNotificationDBO>();
                foreach (var userId in userIds)
                {
                    string? content = null;
                    // Users with no entry in userTemplateContent, or every user when it is null,
                    // get a null NotificationBody.
                    if (userTemplateContent != null && userTemplateContent.TryGetValue(userId, out var tempContent))
                    {
                        content = tempContent;
                    }

                    // One row per entry in userIds, each starting unread; an id listed twice
                    // yields two rows.
                    var userNotification = new UserModuleNotificationDBO
                    {
                        ModuleNotificationId = moduleNotification.Id,
                        OrganisationId = orgId,
                        UserId = userId,
                        IsRead = false,
                        CreatedBy = createdById,
                        ModifiedBy = createdById,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow,
                        Status = RecordStatus.Active,
                        NotificationBody = content
                    };

                    userNotifications.Add(userNotification);
                }

                // All rows go to the repository in a single bulk call after the loop, not one
                // insert per user.
                repo.BulkInsertUserModuleNotification(userNotifications);
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original stack trace. The early returns above are not
                // treated as failures and are not logged.
                _exceptionLogger.Error(ex, "Error while adding user module notifications.");
                throw;
            }
        }
    }
}

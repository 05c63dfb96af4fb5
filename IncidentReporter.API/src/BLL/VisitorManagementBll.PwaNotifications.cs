using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.API.Services;
using IncidentReporter.DAL.Enums;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// What ImmediateNotifyAsync works with: the workflow look-ups, the notification rules and recipients, the gateway
    /// settings, and the PWA's copy of a notification.
    /// </summary>
    public partial class VisitorManagementBll
    {
        private TaskManagementRepo _taskManagementRepo => new TaskManagementRepo(_connectionString);

        private NotificationOrchestratorService _notificationOrchestratorService => new NotificationOrchestratorService(_connectionString);

        private NotificationGatewaySettings _notificationSettings => NotificationGatewaySettings.FromAppSettings();

        /// <summary>
        /// Stores a PWA notification for the PWA to fetch: one module notification about the record, with a copy for each
        /// recipient user (the recipient type, entity type and id as its body); recipients without a user get none.
        /// </summary>
        private void StorePwaNotifications(List<(int? UserId, int? RoleId, string DynamicActorKey)> recipients, NotificationContextDto context,
            TaskType recipientType, int moduleId, int orgId)
        {
            var userIds = recipients.Where(r => r.UserId.HasValue).Select(r => r.UserId.Value).Distinct().ToList();
            if (userIds.Count == 0) return;

            var now = DateTime.UtcNow;
            int userId = _currentUserDetails.CurentUserId;
            var notificationsRepo = new NotificationsRepo(_connectionString);
            int moduleNotificationId = notificationsRepo.InsertModuleNotification(new ModuleNotificationDBO
            {
                OrganisationId = orgId,
                EntityId = context?.EntityId ?? 0,
                MimetoModuleId = moduleId,
                NotificationType = UserModuleNotificationType.PushNotification,
                ViewLink = context?.EntityId != null ? GenerateVisitorManagementLink(orgId, context.EntityId.Value) : null,
                CreatedBy = userId,
                ModifiedBy = userId,
                CreatedOn = now,
                ModifiedOn = now,
                Status = RecordStatus.Active
            });
            string body = JsonConvert.SerializeObject(new { RecipientType = recipientType.ToString(), context?.EntityType, context?.EntityId });
            notificationsRepo.BulkInsertUserModuleNotification(userIds.Select(id => new UserModuleNotificationDBO
            {
                ModuleNotificationId = moduleNotificationId,
                OrganisationId = orgId,
                UserId = id,
                NotificationBody = body,
                IsRead = false,
                CreatedBy = userId,
                ModifiedBy = userId,
                CreatedOn = now,
                ModifiedOn = now,
                Status = RecordStatus.Active
            }).ToList());
        }
    }
}

/*
 * Data shapes for user notifications and module notifications. UserNotificationsDBO links a
 * receiver to a notification with a status. UserMobileNotificationsDBO is a flat read view with
 * organisation, read flag, link, file and video fields. A module notification is split into a
 * shared ModuleNotificationDBO row and per-user UserModuleNotificationDBO rows that point to it
 * through ModuleNotificationId and hold the body and read flag. UserModuleNotificationsDTO carries
 * fields from both. The remaining types hold a maintenance message, filters, a batch update and
 * pending action counts.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UserNotificationsDBO
    {
        public long? Id { get; set; }
        public long ReceiverId { get; set; }
        public long? NotificationId { get; set; }
        public NotificationStatus? Status { get; set; }
    }

    public class UserMobileNotificationsDBO
    {
        public long? UserNotificationId { get; set; }
        public int? OrganisationId { get; set; }
        public string Description { get; set; }
        public long? NotificationId { get; set; }
        public string OrganisationName { get; set; }
        public bool? IsRead { get; set; }
        public System.DateTime? CreatedOn { get; set; }
        public PortalNotificationType? PortalNotificationType { get; set; }
        public string LinkUrl { get; set; }
        public string FileUrl { get; set; }
        public PortalNotificationFileType? FileType { get; set; }
        public string VideoUrl { get; set; }
    }

    public class MaintenanceNotificationRequest
    {
        public List<int> OrganisationIds { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// OrganisationId and MimetoModuleId are optional narrowing filters. CurrentUserId is always
    /// required.
    /// </summary>
    public class UserModuleNotificationsFilter
    {
        public int? OrganisationId { get; set; }
        public int? MimetoModuleId { get; set; }
        public int CurrentUserId { get; set;}
        /// <summary>
        /// Paging values are nullable here, unlike in UserNotificationsFilter, so they can be left
        /// unset.
        /// </summary>
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
    }

    public class UserModuleNotificationsDTO
    {
        public int ModuleNotificationId { get; set; }
        public int UserModuleNotificationId { get; set; }
        public int OrganisationId { get; set; }
        public int EntityId { get; set; }
        public int MimetoModuleId { get; set; }
        public UserModuleNotificationType NotificationType { get; set; }
        public string NotificationBody { get; set; }
        /// <summary>
        /// Held as a ReadNotification value here but as a bool on UserModuleNotificationDBO, so
        /// mapping between the two converts the type.
        /// </summary>
        public ReadNotification IsRead { get; set; }
        public int UserId { get; set; }
        public DateTime UserModuleNotificationCreatedOn { get; set; }
        public string ViewLink { get; set; }
    }

    public class UpdateUserModuleNotificationDTO
    {
        /// <summary>
        /// Starts as an empty list, so an update built without items is empty rather than null
        /// unless it is set to null.
        /// </summary>
        public List<UserModuleNotificationsDTO> UserModuleNotifications { get; set; } = new List<UserModuleNotificationsDTO>();
    }

    public class ModuleNotificationDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int EntityId { get; set; }
        public int MimetoModuleId { get; set; }
        public UserModuleNotificationType NotificationType { get; set; }
        public string ViewLink { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class UserModuleNotificationDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int UserId { get; set; }
        public string NotificationBody { get; set; }
        public int ModuleNotificationId { get; set; }
        public bool IsRead { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class PendingActionItem
    {
        public string ModuleName { get; set; }
        public int PendingCount { get; set; }
    }

    public class PendingActionsResponse
    {
        public int TotalPendingCount { get; set; }
        /// <summary>
        /// Starts empty. TotalPendingCount is a separate property and is not computed from these
        /// items, so it has to be set on its own.
        /// </summary>
        public List<PendingActionItem> PendingActions { get; set; } = new List<PendingActionItem>();
    }
}

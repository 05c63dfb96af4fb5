/*
 * Push notification history. It covers the stored row with audit fields, a response item that adds
 * a module name and a long id, a paged filter by read state and module, and a response that wraps
 * a page of items with a total. It also holds a module id and name pair.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UserAccessibleModules
    {
        public int ModuleId { get; set; }
        public string ModuleName { get; set; }
    }

    public class UserPushNotificationHistoryDBO
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public int ModuleId { get; set; }
        public int? ReferenceId { get; set; }
        public string NotificationType { get; set; }
        public bool IsRead { get; set; }
        
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class UserPushNotificationDTO
    {
        /// <summary>
        /// Long here, while the stored row's Id is an int.
        /// </summary>
        public long Id { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public int ModuleId { get; set; }
        public string Module { get; set; }
        public int? ReferenceId { get; set; }
        public bool IsRead { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class UserPushNotificationHistoryFilterDTO
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public bool? IsRead { get; set; }
        public int? ModuleId { get; set; }
    }

    public class UserPushNotificationHistoryResponseDTO
    {
        public List<UserPushNotificationDTO> Notifications { get; set; }
        /// <summary>
        /// A separate count, not computed from Notifications.Count, so it can cover more rows than
        /// the page holds.
        /// </summary>
        public int Total { get; set; }
    }
}

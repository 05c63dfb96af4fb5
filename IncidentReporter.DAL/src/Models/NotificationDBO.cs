/*
 * Holds a portal notification: its text, type and status, attachments, optional link, file and
 * video, delivery mode and schedule. Description and LinkUrl carry DataAnnotations length limits,
 * which apply only when validation runs and pass null values. ScheduleTime can be written directly
 * or through the write-only ScheduledTime property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;


namespace IncidentReporter.DAL.Models
{
    public class NotificationDBO
    {
        /// <summary>
        /// A long id, while OwnerId and OrganisationId are nullable ints.
        /// </summary>
        public long? Id { get; set; }
        public int? OwnerId { get; set; }
        public int? OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        /// <summary>
        /// A null description passes. One longer than 1000 characters fails with the key
        /// DESCRIPTION_MAX_LENGTH_EXCEEDED.
        /// </summary>
        [StringLength(1000, ErrorMessage = "DESCRIPTION_MAX_LENGTH_EXCEEDED")]
        public string Description { get; set; }
        public PortalNotificationType? PortalNotificationType { get; set; }
        public NotificationStatus? NotificationStatus { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int NotifiedUsersCount { get; set; }
        public int NoOfViews { get; set; }
        public List<IncidentHistoryAttachmentDBO> Attachments { get; set; }
        /// <summary>
        /// A list of long ids, null unless set.
        /// </summary>
        public List<long> PetParentId { get; set; }        
        [StringLength(256, ErrorMessage = "LINK_MAX_LENGTH_EXCEEDED")]
        public string LinkUrl { get; set; }
        public string FileUrl { get; set; }
        public PortalNotificationFileType? FileType { get; set; }
        public string VideoUrl { get; set; }
        public PortalNotificationVideoType? VideoType { get; set; }
        /// <summary>
        /// Non-nullable, so it holds the enum's zero value when not set, unlike the nullable enums
        /// above it.
        /// </summary>
        public NotificationDeliverType NotificationDeliverType { get; set; }
        /// <summary>
        /// Also written by ScheduledTime below, so whichever of the two is assigned last decides
        /// the value.
        /// </summary>
        public DateTime? ScheduleTime { get; set; }
        /// <summary>NotificationsRepo's reads select the schedule_time column under this name.</summary>
        public DateTime? ScheduledTime { set { ScheduleTime = value; } }
    }
}
